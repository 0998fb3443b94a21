#!/usr/bin/env bash
# Builds everything and runs all the tests, with the stand-ins (stubs/env.sh) on data made fresh in a
# temporary folder (SoftHSM2 token, certificates, CRL) and the manager's user folders kept there too.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/Security.slnx"
export BRIVIVIA_RUN
BRIVIVIA_RUN=$(mktemp -d)
source "$root/stubs/env.sh"
trap 'stop_stand_ins; rm -rf "$BRIVIVIA_RUN"' EXIT
export XDG_DATA_HOME="$BRIVIVIA_RUN/data" XDG_CONFIG_HOME="$BRIVIVIA_RUN/config"
# One test project at a time: both talk to the same reader stack.
timeout 1200 xvfb-run -a dotnet test --no-build -m:1 "$root/Security.slnx"

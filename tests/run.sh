#!/usr/bin/env bash
# Builds everything and runs all the tests, with the stand-ins' data made fresh in a temporary folder
# (SoftHSM2 token, asepkcs.dll link, certificates) and the manager's user folders kept there too.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
export BRIVIVIA_RUN
BRIVIVIA_RUN=$(mktemp -d)
trap 'bash "$root/stubs/card.sh" stop; rm -rf "$BRIVIVIA_RUN"' EXIT
bash "$root/stubs/setup.sh"
export SOFTHSM2_CONF="$BRIVIVIA_RUN/softhsm/softhsm2.conf"
export LD_LIBRARY_PATH="$BRIVIVIA_RUN/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export XDG_DATA_HOME="$BRIVIVIA_RUN/data" XDG_CONFIG_HOME="$BRIVIVIA_RUN/config"
export MONO_IOMAP=all
xvfb-run -a dotnet test "$root/Security.slnx"

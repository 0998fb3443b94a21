#!/usr/bin/env bash
# Starts the manager (AdministradorDeBRIVIVIA, built) with its stand-ins (stubs/env.sh) and pcscd with
# the virtual card on run/card. Runs on $DISPLAY, or under xvfb-run when there is none.
set -eu
source "$(dirname "$0")/env.sh"
trap stop_stand_ins EXIT
bash "$root/stubs/card.sh" start "$run/card"
# Programs started by a Windows path ("...\bin\certutil.exe", "...\AdministradorDeBRIVIVIA.exe") get from Mono the
# wrong application folder; MONO_PATH lets them find the manager's assemblies all the same.
exe=$(ls -t "$root"/AdministradorDeBRIVIVIA/bin/*/net48/AdministradorDeBRIVIVIA.exe | head -1)
export MONO_PATH="$(dirname "$exe")"
if [ -n "${DISPLAY:-}" ]; then
  mono "$exe"
else
  xvfb-run -a mono "$exe"
fi

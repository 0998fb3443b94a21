#!/usr/bin/env bash
# Starts the manager (002_AdministradorDeBRIVIVIA, built) with its stand-ins: pcscd and the virtual card
# on run/card, the SoftHSM2 token standing in for the card's PKCS#11 module (made if missing) and the
# asepkcs.dll link on LD_LIBRARY_PATH. Runs on $DISPLAY, or under xvfb-run when there is none.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/stubs/setup.sh"
bash "$root/stubs/card.sh" start "$root/run/card"
export SOFTHSM2_CONF="$root/run/softhsm/softhsm2.conf"
export LD_LIBRARY_PATH="$root/run/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
exe=$(ls -t "$root"/002_AdministradorDeBRIVIVIA/bin/*/net48/AdministradorDeBRIVIVIA.exe | head -1)
if [ -n "${DISPLAY:-}" ]; then
  mono "$exe"
else
  xvfb-run -a mono "$exe"
fi

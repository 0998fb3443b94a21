#!/usr/bin/env bash
# Starts and stops the stand-in for the card reader stack: Debian's pcscd (with the vsmartcard-vpcd
# reader) and the virtual card (stubs/VirtualCard, standing in for the BRIVIVIA card). The same card is
# the token of the card module's stand-in (stubs/asepkcs), whose state files in run/softhsm follow it.
#   stubs/card.sh start DATADIR   pcscd if it is not up, then the card on DATADIR (a running card is
#                                 taken out first); waits until the reader has powered the card, then
#                                 puts the card and its reader back for the module (removes fuera, desconectado)
#   stubs/card.sh eject           takes the card out of the reader (and creates fuera)
#   stubs/card.sh unplug          takes the card out and unplugs the reader (creates fuera and desconectado)
#   stubs/card.sh stop            the card, and pcscd when this script started it
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
run="${BRIVIVIA_RUN:-$root/run}"
hsm="$run/softhsm"
mkdir -p "$hsm"

eject() {
  if [ -f "$run/card.pid" ]; then
    kill "$(cat "$run/card.pid")" 2>/dev/null
    rm -f "$run/card.pid"
    sleep 0.5
  fi
  touch "$hsm/fuera"
}

case "${1:-}" in
  start)
    [ -d "${2:-}" ] || { echo "uso: $0 start CARPETA_DE_DATOS" >&2; exit 2; }
    if [ ! -S /run/pcscd/pcscd.comm ] || ! pgrep -x -r R,S,D pcscd >/dev/null; then
      rm -f /run/pcscd/pcscd.comm
      pcscd --foreground > "$run/pcscd.log" 2>&1 &
      echo $! > "$run/pcscd.pid"
      for _ in $(seq 100); do [ -S /run/pcscd/pcscd.comm ] && break; sleep 0.1; done
    fi
    eject
    exe=$(ls -t "$root"/stubs/VirtualCard/bin/*/net48/VirtualCard.exe 2>/dev/null | head -1)
    [ -n "$exe" ] || { echo "VirtualCard.exe no está compilado (dotnet build)" >&2; exit 1; }
    : > "$run/card.log"
    mono "$exe" "$2" >> "$run/card.log" 2>&1 &
    echo $! > "$run/card.pid"
    for _ in $(seq 100); do grep -q "control 1" "$run/card.log" && rm -f "$hsm/fuera" "$hsm/desconectado" && exit 0; sleep 0.1; done
    echo "la tarjeta virtual no arrancó:" >&2; cat "$run/card.log" >&2; exit 1
    ;;
  eject)
    eject
    ;;
  unplug)
    eject
    touch "$hsm/desconectado"
    ;;
  stop)
    eject
    if [ -f "$run/pcscd.pid" ]; then
      kill "$(cat "$run/pcscd.pid")" 2>/dev/null
      rm -f "$run/pcscd.pid"
    fi
    ;;
  *)
    echo "uso: $0 start CARPETA_DE_DATOS | eject | unplug | stop" >&2; exit 2
    ;;
esac

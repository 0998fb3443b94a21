# Sourced by the start, installer and test commands: makes the stand-ins' data (stubs/setup.sh), starts
# the web server stand-in and exports what the manager runs with: the SoftHSM2 token, the asepkcs.dll
# stand-in on LD_LIBRARY_PATH, the kernel32 stand-in in LD_PRELOAD, http_proxy pointing at the web server,
# regsvr32.exe on PATH and MONO_IOMAP=all. stop_stand_ins stops what it started.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
run="${BRIVIVIA_RUN:-$root/run}"
bash "$root/stubs/setup.sh"
export SOFTHSM2_CONF="$run/softhsm/softhsm2.conf"
export LD_LIBRARY_PATH="$run/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$run/lib/libkernel32.so"
export http_proxy=http://127.0.0.1:18080/
export PATH="$root/stubs/bin:$PATH"
export MONO_IOMAP=all
mono "$(ls -t "$root"/stubs/WebServer/bin/*/net48/WebServer.exe | head -1)" "$run/www" 18080 > "$run/web.log" 2>&1 &
web_pid=$!

stop_stand_ins() {
  kill "$web_pid" 2>/dev/null
  bash "$root/stubs/card.sh" stop
}

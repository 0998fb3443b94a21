#!/usr/bin/env bash
# Runs the manager's installer hooks the way setup does, with Mono's installutil on the built exe:
# install (its Committed hook registers the CSP with regsvr32 and starts the manager), then, once the
# manager is closed, uninstall (BeforeUninstall unregisters it). Uses the stand-ins of stubs/env.sh.
set -eu
source "$(dirname "$0")/env.sh"
trap stop_stand_ins EXIT
bash "$root/stubs/card.sh" start "$run/card"
# Programs started by a Windows path ("...\bin\certutil.exe", "...\AdministradorDeBRIVIVIA.exe") get from Mono the
# wrong application folder; MONO_PATH lets them find the manager's assemblies all the same.
cd "$(dirname "$(ls -t "$root"/AdministradorDeBRIVIVIA/bin/*/net48/AdministradorDeBRIVIVIA.exe | head -1)")"
export MONO_PATH="$PWD"
[ -n "${DISPLAY:-}" ] || { echo "hace falta un DISPLAY (por ejemplo: xvfb-run -a bash $0)" >&2; exit 2; }
mono /usr/lib/mono/4.5/installutil.exe AdministradorDeBRIVIVIA.exe
echo "Instalado. Cierre el Administrador de BRIVIVIA (Cerrar) y pulse Intro para desinstalar." >&2
read -r _
mono /usr/lib/mono/4.5/installutil.exe /u AdministradorDeBRIVIVIA.exe

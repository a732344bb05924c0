#!/usr/bin/env bash
# Starts BelvaNix Connector on this machine with its stand-ins: builds the solution, registers the
# SolidWorks stand-in (stubs/SldWorks), starts the FOSI stand-in (stubs/Fosi), writes a settings
# file that points at this machine when there is none, then runs TelreTix.exe with the arguments
# given (--cevir, --test, --tray, --gelismis, ...). Without a display the window runs under Xvfb.
set -euo pipefail
kok=$(cd "$(dirname "$0")/.." && pwd)
veri=${TELRETIX_VERI:-$HOME/.belvanix}
fosi_port=${FOSI_PORT:-47443}
export MONO_IOMAP=all

dotnet build "$kok/TelreTix.slnx" -nologo -v q >/dev/null
mono "$kok/stubs/SldWorks/bin/Debug/net48/SLDWORKS.exe" /regserver
bash "$kok/stubs/Fosi/baslat.sh" "$fosi_port" "$veri/fosi"

# SettingsManager's file: CommonApplicationData (/usr/share under Mono)/BelvaNix/settings.json.
ayar=/usr/share/BelvaNix/settings.json
if [ ! -f "$ayar" ]; then
  mkdir -p "$(dirname "$ayar")" "$veri/Jobs" "$veri/Logs"
  printf '{"JobsRoot":"%s","LogsRoot":"%s","FosiAlan":"localhost:%s"}\n' \
    "$veri/Jobs" "$veri/Logs" "$fosi_port" > "$ayar"
fi

exe="$kok/src/bin/Debug/net48/TelreTix.exe"
case " $* " in
  *" --cevir "*|*" --test "*) exec mono "$exe" "$@" ;;
esac
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a mono "$exe" "$@"; fi
exec mono "$exe" "$@"

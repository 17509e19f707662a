#!/usr/bin/env bash
# Starts one of the programs here, under the current DISPLAY:
#   ./start.sh display [/s | /c | /p]   the screensaver
#   ./start.sh widget [/background]     the tray widget
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in
  display) exe=src/TacticalDisplay/bin/Debug/net48/TacticalDisplay.exe ;;
  widget) exe=src/TacticalWidget/bin/Debug/net48/TacticalDisplayWidget.exe ;;
  *) echo "usage: $0 display|widget [arguments]" >&2; exit 2 ;;
esac
shift
[ -f "$exe" ] || dotnet build
# What Windows always has and Mono's registry lacks: the HKCU Run key of "Start with Windows".
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
# The update server stand-in, on this machine only.
python3 -m http.server 47815 --bind 127.0.0.1 --directory stubs/update >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
TACTICAL_UPDATE_URL=http://127.0.0.1:47815/version.txt mono "$exe" "$@"

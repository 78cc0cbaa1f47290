#!/usr/bin/env bash
# The one start command: prepares the machine (setup.sh), builds, starts the label server stand-in
# on http://127.0.0.1:5080/ unless it runs, shows its agent key, then starts the agent:
#   stubs/start.sh [--config DIR] [--tray]     the tray app (under Xvfb when there is no DISPLAY)
#   stubs/start.sh --service [--config DIR]    the same program under mono-service
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/stubs/setup.sh"
dotnet build "$root" -nologo -v q
log=/tmp/label-server.log
if ! curl -s -o /dev/null http://127.0.0.1:5080/; then
  setsid mono "$root/stubs/LabelServer/bin/Debug/net48/LabelServer.exe" http://127.0.0.1:5080/ >"$log" 2>&1 </dev/null &
  until grep -q "Agent key" "$log" 2>/dev/null; do sleep 0.5; done
fi
cat "$log"
agent="$root/src/bin/Debug/net48/WelroLia.exe"
if [[ " $* " == *" --service "* ]]; then exec mono-service --no-daemon "$agent" "$@"; fi
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a mono "$agent" "$@"; fi
exec mono "$agent" "$@"

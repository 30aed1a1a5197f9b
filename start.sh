#!/usr/bin/env bash
# Starts ET Ducky Desktop on this machine: the cloud API stand-in (stubs/CloudApi) and the app on
# the Windows-platform stand-in, with the app's saved API address pointed at the stand-in, and the
# Windows-program stand-ins (stubs/bin) on the PATH, and its sign-in authority pointed at the
# stand-in's sign-in provider. Open the address it prints in a browser.
# Settings: WEBVIEW_PORT (the app's page, 5080), CLOUD_PORT (the cloud stand-in, 5090),
# SYSTEM_DRIVE (the folder the Windows system drive C:\ stands for, the user's home folder).
set -euo pipefail
cd "$(dirname "$0")"
WEBVIEW_PORT="${WEBVIEW_PORT:-5080}"
CLOUD_PORT="${CLOUD_PORT:-5090}"
CLOUD_URL="http://127.0.0.1:${CLOUD_PORT}"
SYSTEM_DRIVE="${SYSTEM_DRIVE:-$HOME}"

# The two programs it starts (the solution's test project is not needed here).
dotnet build src/ETWMonitor/ETWMonitor.csproj -nologo -v q
dotnet build stubs/CloudApi/CloudApi.csproj -nologo -v q
# The powershell.exe stand-in (stubs/bin) runs PowerShell 7.6.10, the served .NET tool.
[ -x "$HOME/.dotnet/tools/pwsh" ] || dotnet tool install -g PowerShell --version 7.6.10 >/dev/null
export PATH="$PWD/stubs/bin:$PATH"

dotnet stubs/CloudApi/bin/Debug/net10.0/CloudApi.dll --urls "$CLOUD_URL" &
CLOUD_PID=$!
trap 'kill $CLOUD_PID 2>/dev/null || true' EXIT

# The app reads its API address from its saved preferences (as on Windows); seed it once.
PREFS="${XDG_DATA_HOME:-$HOME/.local/share}/ET_Ducky/Data/preferences.json"
python3 - "$PREFS" "$CLOUD_URL" <<'PY'
import json, os, sys
path, url = sys.argv[1], sys.argv[2]
prefs = json.load(open(path)) if os.path.exists(path) else {}
prefs.setdefault("jalnolia_last_base_url", url)
os.makedirs(os.path.dirname(path), exist_ok=True)
json.dump(prefs, open(path, "w"))
PY

# The program scans the system drive as C:\, a path relative to its working folder here: a link there.
ln -sfn "$SYSTEM_DRIVE" 'C:\'

# The sign-in authority and the installer downloads' API address are the stand-in too.
ETWMONITOR_AUTH_AUTHORITY="$CLOUD_URL" ETWMONITOR_API_BASE="$CLOUD_URL" ETWMONITOR_WEBVIEW_URL="http://127.0.0.1:${WEBVIEW_PORT}" dotnet src/ETWMonitor/bin/Debug/net10.0/ET_Ducky.dll "$@"

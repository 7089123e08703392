#!/usr/bin/env bash
# Starts QPos Desktop on this machine: installs what is missing and starts the stand-ins
# (stubs/setup.sh), builds, puts stubs/settings.json beside the exe and runs it under Mono.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/setup.sh
dotnet build src -c Release -nologo -v q
cp stubs/settings.json src/bin/Release/net48/
DISPLAY="${DISPLAY:-:99}" exec mono src/bin/Release/net48/QPosDesktop.exe

#!/usr/bin/env bash
# Starts the WelriBex server stand-in and the Outlook stand-in with the add-in and the sample mailbox
# (Debug build). Needs a display; on a machine without one: xvfb-run -a ./start.sh
set -euo pipefail
cd "$(dirname "$0")"
dotnet build WelriBex.sln -v quiet -nologo
export MONO_IOMAP=all
mono stubs/WelriBexServer/bin/Debug/net48/WelriBexServer.exe 5080 &
server=$!
trap 'kill $server' EXIT
mono stubs/Office/Host/bin/Debug/net48/OutlookHost.exe WelriBex/bin/Debug/net48/WelriBex.dll stubs/Office/Host/mailbox.json

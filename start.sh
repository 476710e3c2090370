#!/usr/bin/env bash
# Starts the client with the stand-ins it needs: builds when the programs are missing, starts the
# stand-in for the application server, the web front end and the controller pipe on 127.0.0.1,
# runs the client with the given arguments (e.g. --hybrid) and stops the stand-in when it exits.
cd "$(dirname "$0")"
BIN=src/bin/Debug/net48
SRV=stubs/AppServer/bin/Debug/net48/AppServer.exe
if [ ! -f "$BIN/JalnoVio.exe" ] || [ ! -f "$SRV" ]; then
    dotnet build JalnoVio.sln -v q -nologo || exit 1
fi
mono "$SRV" --port=8731 --webport=8732 --pipe=VipWebPipe --ignore-stdin > "${TMPDIR:-/tmp}/jalnovio-appserver.log" 2>&1 &
SRV_PID=$!
trap 'kill $SRV_PID 2>/dev/null' EXIT
for i in $(seq 50); do grep -q "AppServer ready" "${TMPDIR:-/tmp}/jalnovio-appserver.log" && break; sleep 0.2; done
MONO_WINFORMS_XIM_STYLE=disabled mono "$BIN/JalnoVio.exe" "$@"
exit $?

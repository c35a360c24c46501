#!/bin/sh
# Starts the Station Manager service in the foreground under mono-service (Ctrl+C ends it).
# Build first with ./test.sh (or dotnet build SolbeVex.sln).
cd "$(dirname "$0")/bin"
export MONO_IOMAP=all
exec mono-service --no-daemon -l:/tmp/SolbeVex.StationManager.lock SolbeVex.StationManager.WinService.exe

#!/bin/sh
# Starts the provisioning stand-in (stubs/ProvisioningServer) on http://127.0.0.1:31380/ in the
# background and the Station Manager service in the foreground under mono-service (Ctrl+C ends
# both). The service's bin/StationManagerLocal.xml points it at the stand-in.
# The media relay stand-in (stubs/MediaRelay) runs in the background too and ends with them.
# Build first with ./test.sh (or dotnet build SolbeVex.sln).
cd "$(dirname "$0")/bin"
export MONO_IOMAP=all
# The Media Proxy's InternetProbe asks the local config's public servers: point them at the stand-in.
if [ ! -f AddInsData/MediaProxy/config.xml ]; then
    mkdir -p AddInsData/MediaProxy
    printf '<GlobalConfig><PublicHttpServers><Host>127.0.0.1:31380</Host></PublicHttpServers></GlobalConfig>\n' > AddInsData/MediaProxy/config.xml
fi
# A lock file left by a service that didn't stop cleanly would keep mono-service from starting.
lock=/tmp/SolbeVex.StationManager.lock
if [ -f "$lock" ] && ! kill -0 "$(cat "$lock")" 2>/dev/null; then rm -f "$lock"; fi
mono ProvisioningServer.exe 31380 &
standin=$!
mono MediaRelay.exe &
relay=$!
trap 'kill $standin $relay 2>/dev/null' EXIT INT TERM
mono-service --no-daemon -l:$lock SolbeVex.StationManager.WinService.exe

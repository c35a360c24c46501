#!/bin/sh
# Installs what this machine lacks (Debian's Mono), builds the whole solution into bin/ and runs
# every test assembly (bin/*.Tests.dll) under Mono with xunit's console runner.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-complete libebur128-1; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
    $sudo apt-get update
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y $missing
fi
dotnet build SolbeVex.sln -nologo -v quiet
export MONO_IOMAP=all
exec mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" bin/*.Tests.dll -parallel none

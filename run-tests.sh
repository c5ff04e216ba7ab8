#!/bin/sh
# Builds everything and runs every test: under Mono and Xvfb, in a private network namespace
# (the game server's LAN beacon broadcasts, and nothing may leave this machine).
# No AppDomain: unloading one hangs Mono at times while sockets and windows are still open.
set -e
cd "$(dirname "$0")"
# no sound card here: ALSA's default device is the null one (stubs/alsa-null.conf)
export ALSA_CONFIG_PATH="$PWD/stubs/alsa-null.conf"
dotnet build ChaosArena.slnx -c Release
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
# an unprivileged user needs its own user namespace for the network one
ns="unshare -n"
[ "$(id -u)" = 0 ] || ns="unshare -rn"
exec $ns sh -c 'ip link set lo up && exec xvfb-run -a -s "-screen 0 1600x1000x24" mono "$0" "$@"' \
    "$runner" tests/ChaosArena.Tests/bin/Release/net48/ChaosArena.Tests.dll -noappdomain "$@"

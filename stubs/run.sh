#!/usr/bin/env bash
# Stand-in for the network of Falcon controllers, not real devices: runs a command with the
# controller stand-in (StandIn.cs, playing devices.txt) inside a fresh network namespace that has
# only loopback, so no probe or broadcast leaves this machine. The stand-in's log of requests is
# at $STANDIN_LOG. Usage: stubs/run.sh <command> [args...]
here=$(cd "$(dirname "$0")" && pwd)
if [ -z "$STANDIN_NS" ]; then
    # Built here, where NuGet can be reached; the namespace has no network.
    dotnet build "$here/FalconStandIn.csproj" -nologo -v q >/dev/null || exit 2
    exec env STANDIN_NS=1 unshare -n "$0" "$@"
fi
ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo || exit 2
export STANDIN_LOG=${STANDIN_LOG:-$(mktemp)}
mono "$here/bin/Debug/net48/FalconStandIn.exe" "$here/devices.txt" >"$STANDIN_LOG" 2>&1 &
standin=$!
trap 'kill $standin' EXIT
until grep -q '^ready' "$STANDIN_LOG"; do
    kill -0 $standin 2>/dev/null || { cat "$STANDIN_LOG"; exit 2; }
    sleep 0.2
done
"$@"

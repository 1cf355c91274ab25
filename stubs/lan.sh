#!/bin/sh
# Stand-in for the local network: runs a command in the private network namespace "udgate-lan",
# whose only interface is loopback with multicast routed to it, so that room discovery
# (multicast 239.0.0.0) stays on this machine. The namespace is made once and then shared.
# Usage: stubs/lan.sh COMMAND [ARGS...]
set -e
NS=udgate-lan
if ! ip netns list | grep -qw "$NS"; then
    ip netns add "$NS"
    ip -n "$NS" link set lo up
    ip -n "$NS" link set lo multicast on
    ip -n "$NS" route add 224.0.0.0/4 dev lo
fi
exec ip netns exec "$NS" "$@"

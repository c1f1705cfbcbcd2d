#!/usr/bin/env bash
# Starts the snmpd stand-in (snmpd.conf beside this file) on 127.0.0.1 UDP 161, unless it runs
# already, and waits until it answers. Needs Debian's snmpd and snmp packages and root.
set -eu
here="$(cd "$(dirname "$0")" && pwd)"
run=/tmp/agent-snmpd
if [ -f "$run/snmpd.pid" ] && kill -0 "$(cat "$run/snmpd.pid")" 2>/dev/null; then exit 0; fi
mkdir -p "$run/persist"
SNMP_PERSISTENT_DIR="$run/persist" /usr/sbin/snmpd -C -c "$here/snmpd.conf" -p "$run/snmpd.pid" -Lf "$run/snmpd.log"
for _ in $(seq 1 50); do
	snmpget -v2c -c public -t 1 -r 0 -Oqv 127.0.0.1:161 1.3.6.1.2.1.1.4.0 2>/dev/null | grep -q admin@localhost && exit 0
	sleep 0.2
done
echo "snmpd did not answer on 127.0.0.1:161" >&2; exit 1

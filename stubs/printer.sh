#!/usr/bin/env bash
# Stand-in thermal printer: cupsd, a listener on 127.0.0.1:9100 that appends what it receives to a file
# (first argument, default /tmp/Kasir58.bin), and the CUPS queue Kasir58 on it, set as the default. Run as root.
set -e
out=${1:-/tmp/Kasir58.bin}
pgrep -x cupsd >/dev/null || cupsd </dev/null >/dev/null 2>&1
{ pgrep -f "TCP-LISTEN:9100" || setsid socat -u TCP-LISTEN:9100,bind=127.0.0.1,reuseaddr,fork "OPEN:$out,creat,append"; } </dev/null >/dev/null 2>&1 &
for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
lpadmin -p Kasir58 -E -v socket://127.0.0.1:9100
lpadmin -d Kasir58

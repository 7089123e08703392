#!/usr/bin/env bash
# Starts what QPos Desktop and its tests need on this machine, in place of the hosts that can't run
# here: the Debian packages it builds and runs with, Xvfb on :99 when there is no display, CUPS with
# two raw queues (Receipt, the default, and Kitchen) whose printers are printer.py, and the API
# stand-in api.py. Running it again does no harm.
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-devel libmono-system-windows-forms4.0-cil xvfb cups libcups2-dev gcc"
missing=$(for package in $packages; do dpkg -s "$package" >/dev/null 2>&1 || echo "$package"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() { setsid nohup "$@" </dev/null >>/tmp/qpos-stubs.log 2>&1 & }

[ -n "${DISPLAY:-}" ] || pgrep -f "Xvfb :99" >/dev/null || start Xvfb :99 -screen 0 1600x1000x24
lpstat -r 2>/dev/null | grep -q "is running" || start cupsd -f
listening 9100 || start python3 printer.py
listening 8000 || start python3 api.py
for _ in $(seq 50); do
    { [ -n "${DISPLAY:-}" ] || [ -e /tmp/.X11-unix/X99 ]; } && lpstat -r 2>/dev/null | grep -q "is running" \
        && listening 9100 && listening 8000 && break
    sleep 0.2
done

lpadmin -p Receipt -E -v socket://127.0.0.1:9100 -m raw 2>/dev/null
lpadmin -p Kitchen -E -v socket://127.0.0.1:9101 -m raw 2>/dev/null
lpadmin -d Receipt

#!/usr/bin/env bash
# Prepares this machine for the agent's build, tests and start: installs the Debian packages that
# are missing, starts CUPS and the label printer device stand-in (a TSPL printer on
# 127.0.0.1:9100 that writes each job's bytes to a new file in /tmp/label-printer/), adds the raw
# queue Label58x40 and builds the Windows spooler stand-in where Mono finds it. Idempotent; run
# as root.
set -euo pipefail
cd "$(dirname "$0")"
packages=(mono-complete xvfb cups cups-bsd libcups2-dev gcc socat curl)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi
# What runs is asked of the service itself: a killed daemon can stay behind as a zombie.
lpstat -r 2>/dev/null | grep -q "is running" || cupsd
for _ in $(seq 30); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 1; done
mkdir -p /tmp/label-printer
ss -Hltn 'sport = :9100' | grep -q . || start-stop-daemon --start --background --exec /usr/bin/socat -- \
  -u TCP-LISTEN:9100,bind=127.0.0.1,reuseaddr,fork SYSTEM:'cat > /tmp/label-printer/$(date +%s%N)'
lpstat -p Label58x40 >/dev/null 2>&1 || lpadmin -p Label58x40 -E -v socket://127.0.0.1:9100
gcc -shared -fPIC -O2 -o /usr/local/lib/libwinspool.drv.so winspool/winspool.c -lcups
ldconfig

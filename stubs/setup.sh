#!/usr/bin/env bash
# Prepares this machine for the agent's build, tests and start: installs the Debian packages that
# are missing. Idempotent; run as root.
set -euo pipefail
packages=(mono-complete xvfb)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

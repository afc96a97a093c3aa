#!/usr/bin/env bash
# Prepares this Debian machine (as root) to build, run and test File Convert and its setup.
set -euo pipefail
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq gcc mono-devel libgdiplus xvfb xauth ffmpeg poppler-utils fonts-thai-tlwg >/dev/null

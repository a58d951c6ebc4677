#!/bin/sh
# [APT] 01: refresh the package lists (apt-get update); installs nothing.
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
command -v apt-get >/dev/null || { echo "Brak apt-get: tylko Debian/Ubuntu."; exit 1; }
apt-get update

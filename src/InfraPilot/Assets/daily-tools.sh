#!/bin/sh
# [APT] 04: the administrator's tool set; shows what apt would do and asks first.
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
command -v apt-get >/dev/null || { echo "Brak apt-get: tylko Debian/Ubuntu."; exit 1; }
set -- mc htop nano tmux screen curl wget rsync unzip lsof dnsutils tcpdump smartmontools ncdu jq ca-certificates
apt-get -s install "$@" | grep -E '^(Inst|Remv) ' ; echo "Pakiety: $*"
printf 'Zainstalować? Wpisz TAK: '; read -r a || a=
[ "$a" = TAK ] || { echo "Anulowano."; exit 0; }
apt-get install -y "$@"

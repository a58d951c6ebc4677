#!/bin/sh
# [APT] 05: disk and LVM tools (growpart, lvm2, xfsprogs, e2fsprogs, util-linux, fdisk); asks first.
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
command -v apt-get >/dev/null || { echo "Brak apt-get: tylko Debian/Ubuntu."; exit 1; }
set -- cloud-guest-utils lvm2 xfsprogs e2fsprogs util-linux fdisk
apt-get -s install "$@" | grep -E '^(Inst|Remv) ' ; echo "Pakiety: $*"
printf 'Zainstalować? Wpisz TAK: '; read -r a || a=
[ "$a" = TAK ] || { echo "Anulowano."; exit 0; }
apt-get install -y "$@"

#!/bin/sh
# [APT] 03: dist-upgrade within the configured release (sources untouched); simulation, backup and confirmation first.
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
command -v apt-get >/dev/null || { echo "Brak apt-get: tylko Debian/Ubuntu."; exit 1; }
apt-get -s dist-upgrade || exit 1
echo "Pakiety oznaczone Remv zostaną usunięte. Wymagana aktualna kopia serwera."
printf 'Kopia gotowa, wykonać pełną aktualizację? Wpisz TAK: '; read -r a || a=
[ "$a" = TAK ] || { echo "Anulowano."; exit 0; }
NEEDRESTART_MODE=l apt-get -y dist-upgrade || exit 1
[ -f /var/run/reboot-required ] && echo "System wymaga restartu; nie został wykonany."
exit 0

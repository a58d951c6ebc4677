#!/bin/sh
# [JĄDRO]: upgrade the installed kernel metapackage (Debian amd64/arm64, Ubuntu generic) only; no removal, no reboot.
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
. /etc/os-release 2>/dev/null; arch=$(dpkg --print-architecture 2>/dev/null)
case "${ID:-}:$arch" in
  debian:amd64|debian:arm64) pkg=linux-image-$arch ;;
  ubuntu:*) pkg=linux-generic ;;
  *) echo "Nieobsługiwany system lub architektura: ${ID:-?} $arch."; exit 1 ;;
esac
dpkg-query -W -f '${Status}' "$pkg" 2>/dev/null | grep -q ' installed$' || { echo "Metapakiet $pkg nie jest zainstalowany."; exit 1; }
apt-get -s install --only-upgrade "$pkg" || exit 1
printf 'Zaktualizować %s? Wpisz TAK: ' "$pkg"; read -r a || a=
[ "$a" = TAK ] || { echo "Anulowano."; exit 0; }
NEEDRESTART_MODE=l apt-get install -y --only-upgrade "$pkg" || exit 1
echo "Działające jądro: $(uname -r). Stare jądra pozostają; restart nie został wykonany."

# Finish interrupted package configuration (root, plain Debian/Ubuntu). Services may restart; there is no rollback.
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
command -v dpkg >/dev/null || { echo "Brak dpkg: tylko Debian/Ubuntu."; exit 1; }
NEEDRESTART_MODE=l dpkg --configure -a; rc=$?
[ $rc = 0 ] && dpkg --audit && apt-get -s check
echo "dpkg --configure -a: kod $rc. Powtórz diagnostykę APT."
[ -t 0 ] && { printf 'Enter = zamknij terminal: '; read -r _; }
exit $rc

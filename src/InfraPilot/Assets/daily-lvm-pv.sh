#!/bin/sh
# [DYSK] 02: pvresize a chosen PV after its disk/partition grew; test run, then confirmation.
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
command -v pvresize >/dev/null || { echo "Brak lvm2."; exit 1; }
pvs -o pv_name,vg_name,pv_size,pv_free,dev_size
printf 'PV (np. /dev/sda3): '; read -r pv || exit 0
pvs "$pv" >/dev/null 2>&1 || { echo "To nie jest PV: $pv"; exit 1; }
pvresize --test "$pv" || exit 1
printf 'Powiększyć %s? Wpisz TAK: ' "$pv"; read -r a || a=
[ "$a" = TAK ] || { echo "Anulowano."; exit 0; }
pvresize "$pv" && pvs "$pv"

#!/bin/sh
# [DYSK] 03: extend a plain linear LV by whole GiB; test run, then confirmation. The file system is step 04.
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
command -v lvextend >/dev/null || { echo "Brak lvm2."; exit 1; }
lvs -o lv_path,lv_size,segtype,vg_free
printf 'Ścieżka LV (np. /dev/vg0/root): '; read -r lv || exit 0
[ "$(lvs --noheadings --segments -o segtype "$lv" 2>/dev/null | sort -u | tr -d ' ')" = linear ] || { echo "To nie jest zwykły liniowy LV: $lv"; exit 1; }
printf 'Przyrost w GiB: '; read -r gib || exit 0
case $gib in ''|0|*[!0-9]*) echo "Nieprawidłowa liczba."; exit 1 ;; esac
lvextend --test -L "+${gib}G" "$lv" || exit 1
printf 'Powiększyć %s o %s GiB? Wpisz TAK: ' "$lv" "$gib"; read -r a || a=
[ "$a" = TAK ] || { echo "Anulowano."; exit 0; }
lvextend -L "+${gib}G" "$lv" && echo "Powiększ teraz system plików (skrypt 04)."

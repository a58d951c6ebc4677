#!/bin/sh
# [DYSK] 01: grow one partition with growpart after an off-host backup; dry run, partition table saved, target typed; file system untouched.
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
command -v growpart >/dev/null || { echo "Brak growpart (pakiet cloud-guest-utils)."; exit 1; }
printf 'Czy masz aktualną kopię danych poza tym hostem? Wpisz TAK: '; read -r a || a=
[ "$a" = TAK ] || { echo "Anulowano."; exit 0; }
lsblk -o NAME,SIZE,TYPE,FSTYPE,MOUNTPOINT
printf 'Dysk (np. /dev/sda): '; read -r disk || exit 0
printf 'Numer partycji: '; read -r part || exit 0
[ -b "$disk" ] && [ "$(lsblk -dno TYPE "$disk")" = disk ] || { echo "To nie jest dysk: $disk"; exit 1; }
case $part in ''|*[!0-9]*) echo "Nieprawidłowy numer."; exit 1 ;; esac
growpart --dry-run "$disk" "$part" || exit 1
copy=/root/infrapilot-ptable-$(basename "$disk")-$(date +%Y%m%d-%H%M%S).sfdisk
sfdisk -d "$disk" > "$copy" || exit 1
echo "Kopia tablicy partycji: $copy (przywrócenie: sfdisk $disk < $copy)"
printf 'Wpisz cel "%s %s", aby rozszerzyć: ' "$disk" "$part"; read -r a || a=
[ "$a" = "$disk $part" ] || { echo "Anulowano."; exit 0; }
growpart "$disk" "$part" || exit 1
echo "Partycja rozszerzona. System plików nie został zmieniony (LVM: skrypt 02, FS: skrypt 04)."

#!/bin/sh
# [DYSK] 04: grow a mounted ext4 or XFS file system to its device; no fsck, never shrinks.
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
[ "$(id -u)" = 0 ] || { echo "Wymagany root."; exit 1; }
findmnt -t ext4,xfs -o TARGET,SOURCE,FSTYPE,SIZE
printf 'Punkt montowania: '; read -r mnt || exit 0
dev=$(findmnt -nfo SOURCE -M "$mnt" 2>/dev/null); fs=$(findmnt -nfo FSTYPE -M "$mnt" 2>/dev/null)
case $fs in ext4|xfs) ;; *) echo "To nie jest zamontowany ext4/XFS: $mnt"; exit 1 ;; esac
echo "Urządzenie $dev ($fs): $(lsblk -dno SIZE "$dev"), system plików: $(df -h --output=size "$mnt" | tail -n 1)"
printf 'Wpisz urządzenie %s, aby powiększyć: ' "$dev"; read -r a || a=
[ "$a" = "$dev" ] || { echo "Anulowano."; exit 0; }
if [ "$fs" = xfs ]; then xfs_growfs "$mnt"; else resize2fs "$dev"; fi || exit 1
df -h "$mnt"

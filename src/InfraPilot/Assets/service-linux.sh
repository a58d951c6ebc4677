# InfraPilot Linux Service Center: read-only diagnostics; the procedure id is $1.
# Exit 0 when every command succeeded, 3 when some failed or were skipped (missing tool), 2 for an unknown id.
export LC_ALL=C PATH="$PATH:/usr/sbin:/sbin"
rc=0; t=; command -v timeout >/dev/null 2>&1 && t="timeout 60"
sec() { printf '\n===== %s =====\n' "$1"; }
run() {
  if ! command -v "$1" >/dev/null 2>&1; then echo "[pominięto: brak $1]"; rc=3; return; fi
  $t "$@" </dev/null 2>&1 || { echo "[błąd: $* -> kod $?]"; rc=3; }
}
opt() { if command -v "$1" >/dev/null 2>&1; then run "$@"; else echo "[brak $1]"; fi; }
raid() { sec "RAID (mdstat)"; if [ -r /proc/mdstat ]; then cat /proc/mdstat; else echo "[brak /proc/mdstat]"; fi
  sec "ZFS"; opt zpool status; }
case ${1:-} in
overview)
  sec "Host"; run hostname; grep -h PRETTY_NAME /etc/os-release 2>/dev/null; run uname -srm; run uptime
  sec "Dyski"; run df -hT -x tmpfs -x devtmpfs
  sec "Pamięć"; run free -h
  sec "Usługi"; run systemctl --failed --no-pager
  sec "Sieć"; run ip -br addr ;;
storage)
  sec "Zajętość"; run df -hT -x tmpfs -x devtmpfs
  sec "Inode"; run df -i -x tmpfs -x devtmpfs
  sec "Partycje"; run lsblk -o NAME,SIZE,TYPE,FSTYPE,MOUNTPOINT,MODEL
  raid ;;
smart)
  sec "SMART (maks. 32 dyski, bez self-testów)"
  if command -v smartctl >/dev/null 2>&1; then
    scan=$(smartctl --scan 2>&1 | grep '^/dev/' | head -n 32); [ -n "$scan" ] || { echo "[nie wykryto dysków]"; rc=3; }
    while read -r dev _ type _; do [ -n "$dev" ] && { sec "$dev ($type)"; run smartctl -i -H -A -d "$type" "$dev"; }; done <<EOT
$scan
EOT
  else run smartctl; fi ;;
services)
  sec "Uszkodzone jednostki"; run systemctl --failed --no-pager
  sec "Błędy od startu (ostatnie 50)"; run journalctl -p err -b -n 50 --no-pager ;;
network)
  sec "Adresy"; run ip addr
  sec "Routing"; run ip route; opt ip -6 route
  sec "Porty nasłuchujące"; run ss -tulpn ;;
docker)
  sec "Kontenery"; run docker ps -a --format 'table {{.Names}}\t{{.Image}}\t{{.Status}}'
  sec "Miejsce"; run docker system df
  sec "Zasoby"; run docker stats --no-stream ;;
nas)
  sec "Wersja"; run uname -a; for f in /etc.defaults/VERSION /etc/config/uLinux.conf; do [ -r "$f" ] && cat "$f"; done
  sec "Zajętość"; run df -h
  raid
  sec "Dyski i SMART"; ls /dev/sd? /dev/sata? /dev/nvme?n? 2>/dev/null; opt smartctl --scan ;;
pve)
  sec "Wersja"; run pveversion
  sec "VM"; run qm list
  sec "LXC"; run pct list
  sec "Storage"; run pvesm status
  sec "Quorum"; if [ -f /etc/pve/corosync.conf ]; then run pvecm status; else echo "[pojedynczy węzeł, brak klastra]"; fi
  raid ;;
esxi)
  sec "Wersja"; run vmware -vl
  sec "Datastore"; run esxcli storage filesystem list
  sec "NFS"; run esxcli storage nfs list
  sec "Maszyny wirtualne"; run vim-cmd vmsvc/getallvms ;;
packages)
  sec "dpkg --audit"; run dpkg --audit
  sec "apt-get check (symulacja)"; run apt-get -s -o Debug::NoLocking=1 check
  sec "Aktualizacje z cache"; run apt-get -s -o Debug::NoLocking=1 upgrade ;;
*) echo "Nieznana procedura: ${1:-}"; exit 2 ;;
esac
exit $rc

#!/bin/sh
# [ODCZYT]: running and installed kernels, uptime, reboot-required and needrestart in list mode; read-only.
echo "Działające jądro: $(uname -r)"; ls -1 /boot/vmlinuz-* 2>/dev/null
uptime
if [ -f /var/run/reboot-required ]; then echo "WYMAGANY RESTART:"; cat /var/run/reboot-required.pkgs 2>/dev/null; else echo "Brak /var/run/reboot-required."; fi
if command -v needrestart >/dev/null; then needrestart -b -r l; else echo "needrestart nie jest zainstalowany."; fi

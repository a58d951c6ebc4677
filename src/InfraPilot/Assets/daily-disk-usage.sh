#!/bin/sh
# [ODCZYT]: file system usage (df) and the largest directories on / (du, one file system); read-only.
df -hT -x tmpfs -x devtmpfs
echo; echo "Największe katalogi na / (może potrwać):"
du -xh -d 3 / 2>/dev/null | sort -rh | head -n 30

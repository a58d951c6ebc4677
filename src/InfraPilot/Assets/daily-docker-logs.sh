#!/bin/sh
# [DOCKER]: the last 200 log lines of a container chosen in the terminal (logs may hold confidential data).
[ -t 0 ] || { echo "Uruchom przez Terminal (TTY): skrypt zadaje pytania."; exit 2; }
command -v docker >/dev/null || { echo "Brak Dockera."; exit 1; }
docker ps -a --format '{{.Names}}\t{{.Status}}' || exit 1
printf 'Nazwa kontenera: '; read -r name || exit 0
[ -n "$name" ] || { echo "Anulowano."; exit 0; }
docker logs --tail 200 "$name"

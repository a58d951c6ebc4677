# InfraPilot "Pobierz katalog jako ZIP", read as `sh -s -- create <id> <dir>` or `sh -s -- cleanup <id>`.
# create prints IPZIP_PATH=, IPZIP_SHA256=, IPZIP_SIZE= (and IPZIP_LEGACY=1 when the system zip made it); symlinks are stored, not followed.
case ${2:-} in ''|*[!0-9a-f]*) echo "Nieprawidłowy identyfikator."; exit 2 ;; esac
name=.infrapilot-zip-$2
case ${1:-} in
cleanup) rm -rf "/var/tmp/$name" "/tmp/$name"; exit ;;
create) ;;
*) echo "Nieznana operacja."; exit 2 ;;
esac
src=${3:-}; [ -d "$src" ] || { echo "Brak katalogu: $src"; exit 1; }
dir=; for base in /var/tmp /tmp; do mkdir -m 700 "$base/$name" 2>/dev/null && { dir=$base/$name; break; }; done
[ -n "$dir" ] || { echo "Nie można utworzyć katalogu tymczasowego."; exit 1; }
out=$dir/archive.zip
if command -v python3 >/dev/null 2>&1; then
  python3 - "$out" "$src" <<'EOT' || exit 1
import os, sys, zipfile
out, src = sys.argv[1], os.path.abspath(sys.argv[2])
base = os.path.dirname(src)
with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
    for root, dirs, files in os.walk(src):
        z.write(root, os.path.relpath(root, base))
        for n in dirs + files:
            p = os.path.join(root, n)
            if os.path.islink(p):
                i = zipfile.ZipInfo(os.path.relpath(p, base)); i.external_attr = 0o120777 << 16
                z.writestr(i, os.readlink(p))
            elif os.path.isfile(p):
                z.write(p, os.path.relpath(p, base))
EOT
elif command -v zip >/dev/null 2>&1; then
  (cd "$src/.." && zip -qry "$out" "$(basename "$src")") || exit 1
  echo "IPZIP_LEGACY=1"
else
  echo "Brak python3 i zip na serwerze."; exit 1
fi
echo "IPZIP_PATH=$out"
echo "IPZIP_SHA256=$(sha256sum "$out" | cut -d ' ' -f 1)"
echo "IPZIP_SIZE=$(wc -c < "$out")"

# InfraPilot "Skrypt / GNU Screen" runner, filled in by NativeScripts.Runner and run with `bash -c`.
# The script arrives on stdin, must match its SHA-256 and is kept with output.log and exit-code in the job folder.
mode=__MODE__ job=__JOB__ hash=__HASH__
dir=$HOME/.local/state/infrapilot/jobs/$job
umask 077; mkdir -p "$dir" && cat > "$dir/script.sh" || exit 1
[ "$(sha256sum < "$dir/script.sh" | cut -d ' ' -f 1)" = "$hash" ] || { echo "Suma SHA-256 skryptu niezgodna; nie uruchomiono."; rm -rf "$dir"; exit 1; }
run='cd; bash "$1/script.sh" 2>&1 | tee "$1/output.log"; rc=${PIPESTATUS[0]}; echo "$rc" > "$1/exit-code"; exit "$rc"'
if [ "$mode" = screen ]; then
  command -v screen >/dev/null 2>&1 || { echo 'Brak GNU Screen'; rm -rf "$dir"; exit 127; }
  screen -dmS "$job" bash -c "$run" _ "$dir" && echo "Zadanie $job uruchomione w Screen (Dołącz: $job, wynik: Log)."
else
  bash -c "$run" _ "$dir" < /dev/null
fi

# InfraPilot SSH password policy, run as root: sh -s block|allow|status|confirm <seconds>. block/allow write the sshd
# drop-in and reload sshd; unless confirmed within <seconds> the previous drop-in (or none) comes back by itself.
f=/etc/ssh/sshd_config.d/00-infrapilot-passwords.conf p=/etc/ssh/infrapilot-passwords.pending
reload="sshd -t && { systemctl reload ssh || systemctl reload sshd || kill -HUP \$(cat /run/sshd.pid); } >/dev/null 2>&1 && sleep 1"
back="if [ -e $p.old ]; then mv $p.old $f; else rm -f $f; fi; rm -f $p; $reload"
on() { sshd -T | grep -Eqx '(passwordauthentication|kbdinteractiveauthentication) yes'; }
case $1 in
block|allow)
  [ -e $p ] || { rm -f $p.old; [ ! -e $f ] || cp -p $f $p.old; }
  t=$$.$(date +%s); echo $t > $p; mkdir -p ${f%/*}
  if [ $1 = block ]; then printf 'PasswordAuthentication no\nKbdInteractiveAuthentication no\n'; else echo 'PasswordAuthentication yes'; fi > $f
  if ! eval "$reload" || { [ $1 = block ] && on; } || { [ $1 = allow ] && ! on; }; then
    eval "$back"; echo "sshd nie zastosował zmiany (sshd -t, Include sshd_config.d); przywrócono poprzedni stan."; exit 4
  fi
  setsid sh -c "sleep $2; [ \"\$(cat $p 2>/dev/null)\" = $t ] && { $back; }" </dev/null >/dev/null 2>&1 & ;;
confirm) [ -e $p ] || { echo "Brak zmiany do potwierdzenia."; exit 3; }; rm -f $p $p.old ;;
esac
if on; then echo "Logowanie hasłem SSH: włączone."; else echo "Logowanie hasłem SSH: wyłączone."; fi
[ ! -e $p ] || echo "Zmiana czeka na potwierdzenie; bez niego wróci sama."

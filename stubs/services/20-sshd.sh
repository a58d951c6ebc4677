# Sourced by ./run inside the network namespace: the administered Linux host, Debian's openssh-server on
# 127.0.0.1:2222 with its own host keys. It runs in private mount and PID namespaces in which /etc/{passwd,shadow,
# group,gshadow,sudoers.d,ssh}, /root, /home and /tmp are the copies in $IP_SSHD, /run is empty and /var a copy-on-write
# overlay (dpkg, apt, logs), so nothing it or its sessions do reaches the real system; its processes end with it.
# Test-only accounts: root (key login via $IP_SSHD/root/.ssh/authorized_keys; password root-pass for su) and
# admin (password admin-pass, in group sudo).
export IP_SSHD=${IP_SSHD:-$(dirname "$IP_STUB_LOG")/sshd}
if [ ! -s "$IP_SSHD/etc/ssh/ssh_host_ed25519_key" ]; then
  mkdir -p "$IP_SSHD/etc/ssh/sshd_config.d" "$IP_SSHD/root/.ssh" "$IP_SSHD/home" "$IP_SSHD/tmp"
  cp -a /etc/passwd /etc/shadow /etc/group /etc/gshadow /etc/sudoers.d "$IP_SSHD/etc/"
  cp /etc/ssh/sshd_config /etc/ssh/moduli "$IP_SSHD/etc/ssh/"
  ssh-keygen -q -A -f "$IP_SSHD" >/dev/null
  usermod -P "$IP_SSHD" -p "$(openssl passwd -6 root-pass)" root
  useradd -P "$IP_SSHD" -m -s /bin/bash -G sudo -p "$(openssl passwd -6 admin-pass)" admin
  chmod 700 "$IP_SSHD/root" "$IP_SSHD/root/.ssh"; chmod 1777 "$IP_SSHD/tmp"
  touch "$IP_SSHD/root/.ssh/authorized_keys"; chmod 600 "$IP_SSHD/root/.ssh/authorized_keys"
fi
# unshare ignores SIGTERM while it waits, so ./run's kill reaches this subshell, which kills it and thereby sshd.
( trap 'kill -9 $!; wait' TERM; unshare -m -p --kill-child --mount-proc --propagation private sh -c '
  for f in passwd shadow group gshadow sudoers.d ssh; do mount --bind "$IP_SSHD/etc/$f" "/etc/$f"; done
  for d in root home tmp; do mount --bind "$IP_SSHD/$d" "/$d"; done
  mount -t tmpfs tmpfs /run; mkdir -p /run/sshd /run/screen /run/var/up /run/var/work; chmod 777 /run/screen
  mount -t overlay overlay -o lowerdir=/var,upperdir=/run/var/up,workdir=/run/var/work /var
  exec /usr/sbin/sshd -D -e -o Port=2222 -o ListenAddress=127.0.0.1' 2>>"$IP_SSHD/sshd.log" & wait ) 2>/dev/null &
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null && break; sleep 0.1; done

# Sourced by ./run inside the network namespace: the SMTP server for printer alerts (stubs/smtp.py), STARTTLS on
# 127.0.0.1:587 with the shared certificate; it keeps each message as a file in $IP_MAIL_DIR.
export IP_MAIL_DIR=${IP_MAIL_DIR:-$(dirname "$IP_STUB_LOG")/mail} IP_SMTP_LOGIN=${IP_SMTP_LOGIN:-alerty@firma.test} IP_SMTP_PASSWORD=${IP_SMTP_PASSWORD:-Smtp-Haslo-1}
/usr/bin/python3 "$STUBS/smtp.py" 127.0.0.1 587 "$IP_TLS/cert.pem" "$IP_TLS/key.pem" "$IP_MAIL_DIR" "$IP_SMTP_LOGIN" "$IP_SMTP_PASSWORD" &
for i in $(seq 100); do ss -Htln 'sport = :587' | grep -q 127.0.0.1 && break; sleep 0.1; done

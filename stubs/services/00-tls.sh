# Sourced by ./run inside the network namespace: a self-signed certificate for the loopback TLS stand-ins
# (SMTP STARTTLS, Beszel hub, BravebexDesk), made once and trusted by Mono (cert-sync --user).
IP_TLS=${IP_TLS:-$(dirname "$IP_STUB_LOG")/tls}
if [ ! -s "$IP_TLS/cert.pem" ]; then
  mkdir -p "$IP_TLS"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$IP_TLS/key.pem" -out "$IP_TLS/cert.pem" 2>/dev/null
fi
cert-sync --quiet --user "$IP_TLS/cert.pem" >/dev/null 2>&1 || true
export IP_TLS

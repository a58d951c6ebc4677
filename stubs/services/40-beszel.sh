# Sourced by ./run inside the network namespace: the Beszel hub (stubs/beszel.py), HTTPS on localhost:8090 with the
# shared certificate; its users, sessions and systems in $IP_BESZEL_DATA (made with example data when missing).
export IP_BESZEL_DATA=${IP_BESZEL_DATA:-$(dirname "$IP_STUB_LOG")/beszel.json}
/usr/bin/python3 "$STUBS/beszel.py" 127.0.0.1 8090 "$IP_TLS/cert.pem" "$IP_TLS/key.pem" "$IP_BESZEL_DATA" &
for i in $(seq 100); do ss -Htln 'sport = :8090' | grep -q 127.0.0.1 && break; sleep 0.1; done

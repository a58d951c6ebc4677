# Sourced by ./run inside the network namespace: BravebexDesk (stubs/bravebex.py), HTTPS on localhost:21114 with the
# shared certificate; its API tokens and address books in $IP_BRAVEBEX_DATA (made with example data when missing).
export IP_BRAVEBEX_DATA=${IP_BRAVEBEX_DATA:-$(dirname "$IP_STUB_LOG")/bravebex.json}
/usr/bin/python3 "$STUBS/bravebex.py" 127.0.0.1 21114 "$IP_TLS/cert.pem" "$IP_TLS/key.pem" "$IP_BRAVEBEX_DATA" &
for i in $(seq 100); do ss -Htln 'sport = :21114' | grep -q 127.0.0.1 && break; sleep 0.1; done

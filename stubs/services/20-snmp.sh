# Sourced by ./run inside the network namespace: the network devices. Debian's snmpsim serves SNMP v2c on UDP 161
# from stubs/snmp/<device>/<community>.snmprec: the printer on 127.0.0.21 (Printer-MIB, community "public", also
# its raw print port TCP 9100 through stubs/jetdirect.py, jobs kept in $IP_PRINT_DIR) and the switch on
# 127.0.0.22 (IF-MIB/ifXTable, community "public").
export IP_PRINT_DIR=${IP_PRINT_DIR:-$(dirname "$IP_STUB_LOG")/print-jobs}
# snmpsimd runs as nobody: its index cache sits beside the log, whose folder it must be able to pass through.
SNMP_CACHE=$(dirname "$IP_STUB_LOG")/snmp-cache; chmod o+x "$(dirname "$SNMP_CACHE")"; mkdir -p "$SNMP_CACHE" && chown nobody "$SNMP_CACHE"
for d in printer:127.0.0.21 switch:127.0.0.22; do
  snmpsimd --data-dir="$STUBS/snmp/${d%%:*}" --cache-dir="$SNMP_CACHE/${d%%:*}" --agent-udpv4-endpoint="${d#*:}:161" \
    --v2c-arch --process-user=nobody --process-group=nogroup --logging-method=null &
done
/usr/bin/python3 "$STUBS/jetdirect.py" 127.0.0.21 9100 "$IP_PRINT_DIR" &
for i in $(seq 100); do
  [ "$(ss -Hlun | grep -cE '127\.0\.0\.2[12]:161 ')" = 2 ] && ss -Htln | grep -q '127\.0\.0\.21:9100 ' && break; sleep 0.1
done

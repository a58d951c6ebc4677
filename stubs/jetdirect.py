# Stands in for the printer's raw print port (JetDirect / TCP 9100): keeps each job it receives as one file.
# Usage: /usr/bin/python3 jetdirect.py HOST PORT FOLDER
import os, socketserver, sys, time

host, port, folder = sys.argv[1], int(sys.argv[2]), sys.argv[3]
os.makedirs(folder, exist_ok=True)

class Job(socketserver.StreamRequestHandler):
    def handle(self):
        data = self.rfile.read()
        if data:
            with open(os.path.join(folder, time.strftime('%Y%m%d-%H%M%S.') + '%09d.prn' % (time.time_ns() % 10**9)), 'wb') as f: f.write(data)

socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer((host, port), Job).serve_forever()

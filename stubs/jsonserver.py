# Shared by the HTTPS JSON stand-ins (stubs/beszel.py, stubs/bravebex.py): a TLS server on loopback that answers each
# request from a JSON data file, read afresh every time (a person or a test may edit it) and written back when the
# answer changed it. Created from the stand-in's example data when missing.
# Usage of a stand-in: /usr/bin/python3 <stand-in>.py HOST PORT CERT KEY DATA_FILE
import json, os, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

def serve(answer, example):
    host, port, cert, key, path = sys.argv[1:6]
    lock = threading.Lock()

    def save(data):
        with open(path + '.tmp', 'w') as f: json.dump(data, f, indent=1, ensure_ascii=False)
        os.replace(path + '.tmp', path)
    if not os.path.exists(path): save(example)

    class Handler(BaseHTTPRequestHandler):
        protocol_version = 'HTTP/1.1'
        def log_message(self, *args): pass
        def body(self):
            if self.headers.get('Transfer-Encoding', '').lower() != 'chunked':
                return self.rfile.read(int(self.headers.get('Content-Length') or 0))
            out = b''
            while True:
                size = int(self.rfile.readline().split(b';')[0], 16)
                out += self.rfile.read(size); self.rfile.readline()
                if size == 0: return out
        def reply(self):
            raw = self.body()
            url = urlsplit(self.path)
            with lock:
                with open(path) as f: data = json.load(f)
                before = json.dumps(data)
                code, result = answer(self.command, url.path, {k: v[-1] for k, v in parse_qs(url.query).items()},
                                      self.headers, json.loads(raw) if raw else None, data)
                if json.dumps(data) != before: save(data)
            out = json.dumps(result, ensure_ascii=False).encode()
            self.send_response(code)
            self.send_header('Content-Type', 'application/json; charset=utf-8')
            self.send_header('Content-Length', str(len(out)))
            self.end_headers()
            self.wfile.write(out)
        do_GET = do_POST = do_PUT = reply

    server = ThreadingHTTPServer((host, int(port)), Handler)
    tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    tls.load_cert_chain(cert, key)
    server.socket = tls.wrap_socket(server.socket, server_side=True)
    server.serve_forever()

#!/usr/bin/env python3
"""STAND-IN, not part of the product: the licence server, on 127.0.0.1 only. It always refuses:
`stato` answers {"sbloccata":false} and `attiva` answers {"ok":false}. Port: first argument (18765)."""
import http.server, sys

class Risposta(http.server.BaseHTTPRequestHandler):
    def rispondi(self):
        n = int(self.headers.get('Content-Length') or 0)
        if n: self.rfile.read(n)
        corpo = b'{"ok":false}' if '/attiva' in self.path else b'{"sbloccata":false}'
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)
    do_GET = do_POST = rispondi

if __name__ == '__main__':
    porta = int(sys.argv[1]) if len(sys.argv) > 1 else 18765
    http.server.ThreadingHTTPServer(('127.0.0.1', porta), Risposta).serve_forever()

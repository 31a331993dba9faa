#!/usr/bin/env python3
# Stand-in for the vendor's licence server: it always refuses. Every GET or POST gets 403 with a
# short Spanish text/plain message, which MotorLicencias shows as the error.
# Usage: python3 servidor.py [PORT]   (listens on 127.0.0.1, default port 8766)
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MENSAJE = "Servidor de licencias local: no se venden ni activan licencias en esta copia.".encode("utf-8")


class Rechazo(BaseHTTPRequestHandler):
    def responder(self):
        largo = int(self.headers.get("Content-Length") or 0)
        if largo:
            self.rfile.read(largo)
        self.send_response(403)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(MENSAJE)))
        self.end_headers()
        self.wfile.write(MENSAJE)

    do_GET = do_POST = responder


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8766), Rechazo).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the GalteNia Pro activation server: it refuses every activation.

The real server issues a signed license for an activation request; this build trusts no
license key, so the stand-in only ever answers a request with a refusal (403 and its reason
as plain text), the form OnlineActivationClient reports as "refused: <message>".

Usage: python3 stubs/license-server.py PORT   (listens on 127.0.0.1 only)
Point the program at it with GALTENIA_ACTIVATION_URL=http://127.0.0.1:PORT/activate
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REASON = b"This activation server stand-in issues no licenses."


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        self.send_response(403)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(REASON)))
        self.end_headers()
        self.wfile.write(REASON)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse)
    print("listening", flush=True)
    server.serve_forever()

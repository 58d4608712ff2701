#!/usr/bin/env python3
"""Stand-in for the IIS Monitor 3 licensing service. It listens on 127.0.0.1 and refuses every
activation: a complete request gets INVALID_OR_REVOKED, an incomplete one MALFORMED_REQUEST.
Usage: licence-server.py [port] (default 8765)."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

FIELDS = ("Product", "ProductVersion", "Code", "MachineId", "InstallId")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            request = {}
        complete = isinstance(request, dict) and all(request.get(name) for name in FIELDS)
        body = json.dumps({"Approved": False, "Reason": "INVALID_OR_REVOKED" if complete else "MALFORMED_REQUEST"}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler).serve_forever()

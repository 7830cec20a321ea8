#!/usr/bin/env python3
# Stand-in for a public RFC 3161 time-stamping authority: a small HTTP server on this machine that
# answers each application/timestamp-query POST with the response `openssl ts -reply` signs with
# the local test CA's TSA key. Usage: tsa_server.py HOST PORT CONFIG_DIR (ts.cnf, tsa.crt, tsa.key).
import http.server
import os
import subprocess
import sys
import tempfile

HOST, PORT, DIR = sys.argv[1], int(sys.argv[2]), sys.argv[3]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        query = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        with tempfile.TemporaryDirectory() as tmp:
            qfile = os.path.join(tmp, "q.tsq")
            rfile = os.path.join(tmp, "r.tsr")
            with open(qfile, "wb") as f:
                f.write(query)
            proc = subprocess.run(["openssl", "ts", "-reply", "-config", os.path.join(DIR, "ts.cnf"),
                                   "-queryfile", qfile, "-out", rfile], capture_output=True)
            if proc.returncode != 0:
                self.send_error(400, proc.stderr.decode(errors="replace")[:200])
                return
            with open(rfile, "rb") as f:
                body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


http.server.ThreadingHTTPServer((HOST, PORT), Handler).serve_forever()

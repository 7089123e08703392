#!/usr/bin/env python3
"""Stand-in for the receipt printers: listens like a network printer's raw port (9100, 9101) on
127.0.0.1 and appends the bytes of every job it receives to one file per port,
<folder>/printer-<port>.bin (folder: the first argument, default /tmp/qpos-printers)."""
import os
import socketserver
import sys
import threading

FOLDER = sys.argv[1] if len(sys.argv) > 1 else "/tmp/qpos-printers"
PORTS = (9100, 9101)


class Job(socketserver.StreamRequestHandler):
    def handle(self):
        data = self.rfile.read()
        with open(os.path.join(FOLDER, f"printer-{self.server.server_address[1]}.bin"), "ab") as out:
            out.write(data)


class Printer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True


os.makedirs(FOLDER, exist_ok=True)
servers = [Printer(("127.0.0.1", port), Job) for port in PORTS]
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
servers[0].serve_forever()

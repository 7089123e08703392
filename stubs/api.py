#!/usr/bin/env python3
"""Stand-in for the vendor's API, on localhost:8000: the three calls DesktopDeviceService makes.
Activation codes per tenant come from api.json beside this file; each code activates one device
once. Devices and sessions live in memory until the process stops."""
import json
import os
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "api.json"), encoding="utf-8") as source:
    CODES = json.load(source)
USED = set()
DEVICES = {}  # (tenant, device token) -> {"id", "name", "user"}
SESSIONS = {}  # session token -> tenant


class Api(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def do_POST(self):
        tenant = self.headers.get("X-Tenant", "")
        try:
            body = json.loads(self.read_body() or b"{}")
        except ValueError:
            return self.answer(400, {"message": "The request body is not JSON."})
        if self.path == "/desktop/activate":
            return self.activate(tenant, body)
        if self.path == "/desktop/session":
            return self.session(tenant, body)
        self.answer(404, {"message": "Not found."})

    def activate(self, tenant, body):
        code = str(body.get("activation_code", ""))
        user = CODES.get(tenant, {}).get(code)
        if user is None or (tenant, code) in USED:
            return self.answer(422, {"message": "The activation code is not valid or has already been used."})
        USED.add((tenant, code))
        token = secrets.token_hex(24)
        device = {"id": len(DEVICES) + 1, "name": body.get("device_name") or "Desktop till", "user": user}
        DEVICES[(tenant, token)] = device
        self.answer(200, {"data": {"device_token": token, "device": {"id": device["id"], "name": device["name"]}}})

    def session(self, tenant, body):
        device = DEVICES.get((tenant, str(body.get("device_token", ""))))
        if device is None:
            return self.answer(401, {"message": "This device is not activated."})
        token = secrets.token_hex(24)
        SESSIONS[token] = tenant
        self.answer(200, {"data": {"token": token, "user": device["user"],
                                   "device": {"id": device["id"], "name": device["name"]}}})

    def do_GET(self):
        if self.path != "/userMenu":
            return self.answer(404, {"message": "Not found."})
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        if SESSIONS.get(token) != self.headers.get("X-Tenant", ""):
            return self.answer(401, {"message": "Unauthenticated."})
        self.answer(200, {"data": [{"title": "Point of sale", "route": "/pos"}]})


ThreadingHTTPServer(("localhost", 8000), Api).serve_forever()

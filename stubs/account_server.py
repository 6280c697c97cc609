#!/usr/bin/env python3
"""Stands in for the cloud printing service's account service, for one account: pairing, the sign-in
in the browser, the token grants and the user lookup, on 127.0.0.1.

Usage: account_server.py PORT USERNAME ORGANIZATION (PORT 0 takes a free port; the address is printed)
"""
import email.parser
import json
import secrets
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

port, username, organization = int(sys.argv[1]), sys.argv[2], sys.argv[3]
user_id = str(uuid.uuid5(uuid.NAMESPACE_URL, username))
pairings = {}        # pairing code -> {"mode": ..., "completed": True once signed in}
access_tokens = {}   # access token -> pairing mode
refresh_tokens = {}  # refresh token -> pairing mode


def new_tokens(mode):
    access, refresh = secrets.token_urlsafe(24), secrets.token_urlsafe(24)
    access_tokens[access] = refresh_tokens[refresh] = mode
    return {"access_token": access, "refresh_token": refresh, "expires_in": 3600}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=None):
        data = json.dumps(body or {}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def form(self):
        """The fields of a multipart or URL-encoded body."""
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        content_type = self.headers.get("Content-Type", "")
        if content_type.startswith("multipart/"):
            message = email.parser.BytesParser().parsebytes(
                b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
            return {part.get_param("name", header="content-disposition"): part.get_payload(decode=True).decode()
                    for part in message.get_payload()}
        return {key: values[0] for key, values in parse_qs(body.decode()).items()}

    def do_POST(self):
        if not self.headers.get("Authorization", "").startswith("Basic "):
            return self.answer(401)
        form = self.form()
        path = urlparse(self.path).path
        if path == "/oauth/pair/":
            code = secrets.token_hex(8)
            pairings[code] = {"mode": form.get("mode"), "completed": False}
            host, port = self.server.server_address[:2]
            return self.answer(200, {"pairing_code": code,
                                     "auth_url": f"http://{host}:{port}/oauth/authorize/?pairing_code={code}"})
        if path != "/oauth/access_token/":
            return self.answer(404)
        if form.get("grant_type") == "pairing_code" and form.get("pairing_code") in pairings:
            if not pairings[form["pairing_code"]]["completed"]:
                return self.answer(202, {"error": "authorization_pending"})
            return self.answer(200, new_tokens(pairings.pop(form["pairing_code"])["mode"]))
        if form.get("grant_type") == "refresh_token" and form.get("refresh_token") in refresh_tokens:
            return self.answer(200, new_tokens(refresh_tokens.pop(form["refresh_token"])))
        self.answer(400, {"error": "invalid_grant"})

    def do_GET(self):
        url = urlparse(self.path)
        code = parse_qs(url.query).get("pairing_code", [""])[0]
        if url.path == "/oauth/authorize/" and code in pairings:
            pairings[code]["completed"] = True
            return self.answer(200, {"signed_in": username})
        if url.path != "/auth/me/":
            return self.answer(404)
        authorization = self.headers.get("Authorization", "")
        mode = access_tokens.get(authorization[len("Bearer "):]) if authorization.startswith("Bearer ") else None
        if mode is None:
            return self.answer(401)
        if mode == "device":
            return self.answer(404)
        self.answer(200, {"user_id": user_id, "username": username, "organization_id": organization})


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
server.serve_forever()

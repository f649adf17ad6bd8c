#!/usr/bin/env python3
"""Stand-in for the review service's token and invitation endpoints, so that DorriZa runs where
the service cannot be reached. It prints each invitation it takes as one line of JSON, refuses one
whose consumerEmail has no @, and past STOP_AFTER invitations closes each connection unanswered,
as a lost network would.
Usage: python3 stubs/invitations_api.py PORT API_KEY SECRET USERNAME PASSWORD [STOP_AFTER]"""
import base64, http.server, itertools, json, re, secrets, sys, urllib.parse

TOKEN_PATH = "/v1/oauth/oauth-business-users-for-applications/accesstoken/Token"
INVITATIONS = re.compile(r"/v1/private/business-units/([^/]+)/email-invitations")
port, api_key, secret, username, password = sys.argv[1:6]
stop_after = int(sys.argv[6]) if len(sys.argv) > 6 else float("inf")
tokens, invitations = set(), itertools.count(1)


class Service(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        scheme, _, credential = self.headers.get("Authorization", "").partition(" ")
        invitation = INVITATIONS.fullmatch(self.path)
        if self.path == TOKEN_PATH:
            form = dict(urllib.parse.parse_qsl(body))
            basic = base64.b64decode(credential).decode() if scheme == "Basic" else None
            if basic == f"{api_key}:{secret}" and form == {"grant_type": "password", "username": username, "password": password}:
                token = secrets.token_hex(16)
                tokens.add(token)
                self.answer(200, {"access_token": token, "token_type": "Bearer"})
            else:
                self.answer(401, {"error": "invalid_grant"})
        elif invitation and scheme == "Bearer" and credential in tokens:
            invite = json.loads(body)
            if next(invitations) > stop_after:
                return
            elif "@" not in invite["consumerEmail"]:
                self.answer(400, {"error": "invalid consumerEmail"})
            else:
                print(json.dumps({"businessUnitId": invitation[1], "body": invite}), flush=True)
                self.answer(202, {})
        else:
            self.answer(401 if invitation else 404, {"error": "unauthorized" if invitation else "not found"})


http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), Service).serve_forever()

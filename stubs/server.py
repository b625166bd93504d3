# Stand-in for the two servers the client calls, on this machine over HTTPS (port 443):
#   api.viewer.example  POST /api/people/login  checks account/password/token against users.txt
#   downloads.example   GET /photos/<file>      serves the files of stubs/photos/ with Content-Length
import json, os, ssl, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
TOKEN = "YOUR_API_TOKEN"


def users():
    with open(os.path.join(HERE, "users.txt"), encoding="utf-8") as f:
        return {p[0]: (p[1], p[2]) for p in (l.split() for l in f) if len(p) == 3 and not p[0].startswith("#")}


class Handler(BaseHTTPRequestHandler):
    def host(self):
        return (self.headers.get("Host") or "").split(":")[0]

    def send(self, code, body, ctype="application/json; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.host() != "api.viewer.example" or self.path != "/api/people/login":
            return self.send(404, b"{}")
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8"))
        account, password, token = (form.get(k, [""])[0] for k in ("account", "password", "token"))
        user = users().get(account)
        if token == TOKEN and self.headers.get("X-Api-Token") == TOKEN and user and user[0] == password:
            reply = {"ok": True, "role": user[1]}
        else:
            reply = {"ok": False}
        self.send(200, json.dumps(reply, ensure_ascii=False).encode("utf-8"))

    def do_GET(self):
        name = urllib.parse.unquote(self.path[len("/photos/"):])
        path = os.path.join(HERE, "photos", name)
        if self.host() != "downloads.example" or not self.path.startswith("/photos/") or "/" in name or not os.path.isfile(path):
            return self.send(404, b"not found", "text/plain")
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(os.path.getsize(path)))
        self.end_headers()
        with open(path, "rb") as f:
            while chunk := f.read(16384):
                self.wfile.write(chunk)


ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem"))
server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 443), Handler)
server.socket = ctx.wrap_socket(server.socket, server_side=True)
server.serve_forever()

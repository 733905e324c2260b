#!/usr/bin/env python3
"""Stand-in for the remote OneTouch service that EvlaNex.OneTouchAPI.OneTouchAPI calls; not the real
service. Users, passwords and client IDs come from a small file (users.txt); tokens and sessions
live in memory; each user's uploaded configuration and zips are kept under --data. Every request
is logged on standard error.

  python3 stubs/service/service.py --port 8765 --users stubs/service/users.txt --version 1.0.0.1
"""
import argparse, html, json, os, sys, threading, uuid, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DEFAULT_CONFIG = ("<ClientConfiguration><Accounts><Account><Id>1</Id>"
                  "<UserId>{0}</UserId><Username>{1}</Username><IsDefault>true</IsDefault></Account></Accounts>"
                  "<KWApexSettings /></ClientConfiguration>")


def answer(code="OK", message="", **extra):
    return json.dumps(dict(ResultCode=code, ErrorMessage=message, **extra))


class Service:
    def __init__(self, users_file, data, version):
        self.users = {}
        for line in open(users_file, encoding="utf-8"):
            parts = line.strip().split(":")
            if len(parts) == 3 and not line.startswith("#"):
                self.users[parts[0]] = (parts[1], parts[2])
        self.data, self.version = data, version
        self.tokens, self.sessions = {}, {}

    def folder(self, user, *names):
        path = os.path.join(self.data, user, *names)
        os.makedirs(path, exist_ok=True)
        return path

    def valid(self, user, password):
        return user in self.users and self.users[user][0] == password

    def GetOneTouchConfig(self, f):
        user = f.get("userName", "")
        if not self.valid(user, f.get("password")):
            return "Invalid username or password"
        path = os.path.join(self.folder(user), "config.xml")
        if os.path.exists(path):
            return open(path, encoding="utf-8").read()
        return DEFAULT_CONFIG.format(html.escape(self.users[user][1]), html.escape(user))

    def GetToken(self, f):
        user = f.get("userName", "")
        if not self.valid(user, f.get("password")):
            return answer("Unauthorized", "Invalid username or password")
        token = uuid.uuid4().hex
        self.tokens[token] = user
        return answer(Token=token)

    def token_error(self, f):
        if self.tokens.get(f.get("token")) != f.get("userName"):
            return answer("TokenError", "The token is not valid for this user")

    def AuthenticateOneTouchApp(self, f):
        error = self.token_error(f)
        if error:
            return error
        session = uuid.uuid4().hex
        self.sessions[session] = f["userName"]
        return answer(SessionId=session)

    def UploadOneTouchConfigFile(self, f):
        error = self.token_error(f)
        if error:
            return error
        with open(os.path.join(self.folder(f["userName"]), "config.xml"), "w", encoding="utf-8") as out:
            out.write(f.get("xmlText", ""))
        return answer()

    def UploadFiles(self, q, body):
        user = self.sessions.get(q.get("sessionId"))
        if user is None:
            return answer("InvalidSession", "The session is not valid")
        kind, name = q.get("fileType", ""), os.path.basename(q.get("fileName", ""))
        if kind not in ("Claims", "Statements") or not name:
            return answer("ApplicationError", "fileType and fileName are required")
        path = os.path.join(self.folder(user, kind), name)
        with open(path, "wb") as out:
            out.write(body)
        if not zipfile.is_zipfile(path):
            os.remove(path)
            return answer("ApplicationError", "The upload is not a zip file")
        return answer()

    def login_page(self, q):
        user = self.sessions.get(q.get("sessionId"))
        if user is None:
            return 403, "<html><body><h1>Error</h1><p>The session is not valid. Please log in again.</p></body></html>"
        lines = ["<html><body><h1>Signed in as %s (client %s)</h1>" % (html.escape(user), html.escape(self.users[user][1]))]
        if q.get("redir"):
            kind = parse_qs(urlparse(q["redir"]).query).get("ctype", ["Claims"])[0]
            lines.append("<h2>%s received</h2><ul>" % html.escape(kind))
            folder = self.folder(user, kind)
            for name in sorted(os.listdir(folder)):
                with zipfile.ZipFile(os.path.join(folder, name)) as z:
                    lines.append("<li>%s: %s</li>" % (html.escape(name), html.escape(", ".join(z.namelist()))))
            lines.append("</ul>")
        return 200, "\n".join(lines + ["</body></html>"])


class Handler(BaseHTTPRequestHandler):
    def send(self, status, text, kind):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def query(self):
        return {k: v[0] for k, v in parse_qs(urlparse(self.path).query).items()}

    def do_GET(self):
        path = urlparse(self.path).path
        if path == "/latestversion.xml":
            self.send(200, "<LatestVersion><VersionNumber>%s</VersionNumber></LatestVersion>" % service.version, "text/xml")
        elif path == "/login":
            self.send(*service.login_page(self.query()), "text/html")
        else:
            self.send(404, "Not found", "text/plain")

    def do_POST(self):
        method = urlparse(self.path).path.rsplit("/", 1)[-1]
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if method == "UploadFiles":
            self.send(200, service.UploadFiles(self.query(), body), "application/json")
        elif method in ("GetOneTouchConfig", "GetToken", "AuthenticateOneTouchApp", "UploadOneTouchConfigFile"):
            form = {k: v[0] for k, v in parse_qs(body.decode("utf-8"), keep_blank_values=True).items()}
            self.send(200, getattr(service, method)(form), "text/plain")
        else:
            self.send(404, "Not found", "text/plain")


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--users", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "users.txt"))
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
    parser.add_argument("--version", default="1.0.0.1")
    parser.add_argument("--exit-with-stdin", action="store_true", help="stop when standard input closes (a test run)")
    args = parser.parse_args()
    if args.exit_with_stdin:
        threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
    service = Service(args.users, args.data, args.version)
    print("service stand-in on http://localhost:%d/ (latest version %s)" % (args.port, args.version), flush=True)
    ThreadingHTTPServer(("localhost", args.port), Handler).serve_forever()

# Stand-in for the https services the code calls (see README): an HTTP proxy on 127.0.0.1 that
# answers CONNECT for the hosts below itself, behind a certificate made at start, and tunnels every
# other host unchanged. The sign-in service is a plain stand-in whose purchase check always refuses.
# Usage: services.py FOLDER  (writes FOLDER/cert.pem, then FOLDER/port once it listens)
import http.server, io, json, os, secrets, select, socket, ssl, subprocess, sys, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
HOSTS = ["community.vendor.example", "api.ipify.org", "checkip.amazonaws.com", "www.python.org",
         "bootstrap.pypa.io"]
USERS = json.load(open(os.path.join(HERE, "users.json")))
TOKENS = set()
GET_PIP = b"# Stand-in for get-pip.py: makes sure pip is there.\nimport ensurepip\nensurepip.bootstrap()\n"


def embedded_python_zip():
    """Stands for the embedded Python: python.exe runs this machine's python3 with its arguments."""
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w") as z:
        exe = zipfile.ZipInfo("python.exe")
        exe.create_system = 3
        exe.external_attr = 0o100755 << 16
        z.writestr(exe, f'#!/bin/sh\nexec "{sys.executable}" "$@"\n')
        z.writestr("python311._pth", "python311.zip\n.\n\n#import site\n")
    return data.getvalue()


FILES = {("www.python.org", "/ftp/python/3.11.8/python-3.11.8-embed-amd64.zip"): embedded_python_zip(),
         ("bootstrap.pypa.io", "/get-pip.py"): GET_PIP}


class Service(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b"", kind="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        host, path = self.headers.get("Host", "").split(":")[0], self.path
        if host in ("api.ipify.org", "checkip.amazonaws.com") and path == "/":
            self.answer(200, self.client_address[0].encode())
        elif host == "community.vendor.example" and path == "/api/session-alive":
            scheme, _, token = self.headers.get("Authorization", "").partition(" ")
            self.answer(200 if scheme == "Bearer" and token in TOKENS else 401)
        elif (host, path) in FILES:
            self.answer(200, FILES[host, path], "application/octet-stream")
        else:
            self.answer(404)

    def do_POST(self):
        host, path = self.headers.get("Host", "").split(":")[0], self.path
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if host == "community.vendor.example" and path == "/api/slogin":
            try:
                user = json.loads(body)
                password = USERS.get(user.get("email"))
                known = password is not None and password == user.get("password")
            except (ValueError, AttributeError):
                known = False
            if not known:
                return self.answer(401)
            token = secrets.token_hex(16)
            TOKENS.add(token)
            self.answer(200, json.dumps({"token": token}).encode(), "application/json")
        elif host == "community.vendor.example" and path == "/api/users/login":
            self.answer(401)  # the purchase check: this stand-in always refuses
        else:
            self.answer(404)

    def log_message(self, *args):
        pass


class Proxy(Service):
    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        self.close_connection = True
        if host in HOSTS:
            self.send_response(200, "Connection established")
            self.end_headers()
            try:
                with TLS.wrap_socket(self.connection, server_side=True) as tls:
                    Service(tls, self.client_address, self.server)
            except OSError:
                pass
            return
        try:
            remote = socket.create_connection((host, int(port)), timeout=30)
        except OSError:
            return self.answer(502)
        self.send_response(200, "Connection established")
        self.end_headers()
        with remote:
            ends = [self.connection, remote]
            while True:
                ready, _, _ = select.select(ends, [], [], 60)
                if not ready:
                    return
                for end in ready:
                    data = end.recv(65536)
                    if not data:
                        return
                    (remote if end is self.connection else self.connection).sendall(data)


if __name__ == "__main__":
    folder = sys.argv[1]
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                    "-keyout", key, "-out", cert, "-subj", "/CN=Stand-in services",
                    "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                   check=True, capture_output=True)
    TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    TLS.load_cert_chain(cert, key)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
    with open(os.path.join(folder, "port.tmp"), "w") as f:
        f.write(str(server.server_address[1]))
    os.replace(os.path.join(folder, "port.tmp"), os.path.join(folder, "port"))
    server.serve_forever()

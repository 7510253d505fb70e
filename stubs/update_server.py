#!/usr/bin/env python3
"""Stand-in for the game's update server (game-updates.example), which can't be had here.

    python3 stubs/update_server.py PORT FOLDER [BUILD]

An HTTP proxy on 127.0.0.1:PORT: `CONNECT game-updates.example:443` is answered with TLS under a
certificate for that name (made with openssl on first start, beside this file: cert.pem, key.pem);
any other host is refused. Over that tunnel it serves FOLDER, as laid out by `layout.sh server`:
the manifest for build BUILD (default 1), computed from FOLDER/game.pck; the package for that
build; and the runtime archive by its file name.
"""
import hashlib
import json
import os
import ssl
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST = "game-updates.example"
HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem")


class Game(BaseHTTPRequestHandler):
    def do_GET(self):
        path, _, query = self.path.partition("?")
        package = os.path.join(FOLDER, "game.pck")
        archive = os.path.join(FOLDER, path[len("/sunbreak/"):])
        if path == "/sunbreak/version.json" and os.path.isfile(package):
            data = open(package, "rb").read()
            manifest = {"build": BUILD, "windows_package_size": len(data), "windows_package_sha256": hashlib.sha256(data).hexdigest()}
            self.send(json.dumps(manifest).encode())
        elif path == "/sunbreak/game.pck" and query == "build=%d" % BUILD and os.path.isfile(package):
            self.send(open(package, "rb").read())
        elif path.startswith("/sunbreak/") and path.endswith(".zip") and os.path.isfile(archive):
            self.send(open(archive, "rb").read())
        else:
            self.send_error(404)

    def send(self, data):
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


class Proxy(BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path != HOST + ":443":
            self.send_error(403)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        Game(TLS.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True


if __name__ == "__main__":
    port, FOLDER = int(sys.argv[1]), os.path.abspath(sys.argv[2])
    BUILD = int(sys.argv[3]) if len(sys.argv) > 3 else 1
    if not os.path.isfile(CERT):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=" + HOST,
                        "-addext", "subjectAltName=DNS:" + HOST, "-keyout", KEY, "-out", CERT], check=True, capture_output=True)
    TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    TLS.load_cert_chain(CERT, KEY)
    ThreadingHTTPServer(("127.0.0.1", port), Proxy).serve_forever()

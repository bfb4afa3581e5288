#!/usr/bin/env python3
"""Stands in for the update server that the blocking service (SoftwareUpdateService, part 004) asks for a
software update when the web admin's Tools page pushes a version to the clients. It holds a folder of update
packages named by version (VERSION.zip, the program's files with its PackageId.txt, read again on every
request) and serves on loopback only:

    GET /Products/GetDownloadUrl?version=VERSION&...  {"url": "http://127.0.0.1:PORT/Packages/VERSION.zip"},
                                                      or 400 when the folder holds no package of that version
    GET /Packages/VERSION.zip                         the package

    python3 stubs/updateserver.py --packages FOLDER [--port 52666]

It prints "listening http://127.0.0.1:PORT" once ready (--port 0 picks a free port). The web admin points the
clients at it when its configuration's UpdateServerUrl is http://127.0.0.1:PORT (appsettings.json ships
http://127.0.0.1:52666).
"""
import argparse
import json
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def package_file(folder, version):
    # a package is VERSION.zip directly in the folder; a version naming anything else has none
    if not version or version != os.path.basename(version) or version.startswith("."):
        return None
    path = os.path.join(folder, version + ".zip")
    return path if os.path.isfile(path) else None


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("updateserver: " + (fmt % args) + "\n")

    def reply(self, status, body, content_type="application/json"):
        payload = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path)
        folder = self.server.packages
        if path.lower() == "/products/getdownloadurl":
            version = urllib.parse.parse_qs(url.query).get("version", [""])[0]
            if package_file(folder, version) is None:
                return self.reply(400, {"error": True, "message": "No package of version '%s'" % version})
            address = "http://127.0.0.1:%d" % self.server.server_address[1]
            return self.reply(200, {"url": address + "/Packages/" + urllib.parse.quote(version) + ".zip"})
        if path.startswith("/Packages/") and path.endswith(".zip"):
            file = package_file(folder, path[len("/Packages/"):-len(".zip")])
            if file is not None:
                with open(file, "rb") as f:
                    return self.reply(200, f.read(), "application/zip")
        return self.reply(404, {"error": True, "message": "Not found"})


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the software update server")
    parser.add_argument("--packages", required=True, help="folder of update packages named VERSION.zip")
    parser.add_argument("--port", type=int, default=52666)
    args = parser.parse_args()
    if not os.path.isdir(args.packages):
        parser.error("no folder " + args.packages)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.packages = os.path.abspath(args.packages)
    print("listening http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

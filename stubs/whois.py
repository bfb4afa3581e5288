#!/usr/bin/env python3
"""Stands in for the public whois servers that the web admin's whois client (DefaultWhoisQuery, part 004) asks
for the abuse contact of an address that failed to log in. It speaks whois (RFC 3912: one query line in, the
answer text out, then the connection closes) and answers from a small data file (whois-data.json beside it,
read again on every query): the first entry whose network holds the queried address, else a "no match" text.
It serves on loopback only.

    python3 stubs/whois.py [--port 4343] [--data FILE]

It prints "listening 127.0.0.1:PORT" once ready (--port 0 picks a free port). The web admin asks it when its
configuration's WhoisServer is 127.0.0.1:PORT (appsettings.json ships 127.0.0.1:4343).
"""
import argparse
import ipaddress
import json
import os
import socketserver
import sys


def answer(query, data_path):
    with open(data_path, encoding="utf-8") as f:
        entries = json.load(f)
    try:
        address = ipaddress.ip_address(query)
    except ValueError:
        address = None
    for entry in entries:
        if address is not None and address in ipaddress.ip_network(entry["network"]):
            return "\r\n".join(entry["lines"]) + "\r\n"
    return "% No match for \"{0}\"\r\n".format(query)


def main():
    parser = argparse.ArgumentParser(description="whois server stand-in")
    parser.add_argument("--port", type=int, default=4343)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "whois-data.json"))
    args = parser.parse_args()

    class Handler(socketserver.StreamRequestHandler):
        def handle(self):
            query = self.rfile.readline(1024).decode("utf-8", "replace").strip()
            self.wfile.write(answer(query, args.data).encode("utf-8"))

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Handler) as server:
        print("listening 127.0.0.1:{0}".format(server.server_address[1]), flush=True)
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass
    return 0


if __name__ == "__main__":
    sys.exit(main())

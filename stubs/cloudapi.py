#!/usr/bin/env python3
"""Stands in for the cloud data API that IPBanProAPI (part 004) calls: country address ranges, country names,
the naughty list, the recent ban list and address geography. It answers from a small data file
(cloudapi-data.json beside it, read again on every request) and serves on loopback only.

Every request but CountryNames (public data, fetched without keys) must be signed with the key pair the
stand-in was started with: X-IPBAN-API-KEY = public key, X-IPBAN-TIMESTAMP = unix milliseconds within five
minutes, X-IPBAN-SIGNATURE = hex HMAC-SHA256 of that timestamp keyed with the private key.

    python3 stubs/cloudapi.py --public-key PUB --private-key PRIV [--port 52665] [--data FILE]

It prints "listening http://127.0.0.1:PORT" once ready (--port 0 picks a free port).
"""
import argparse
import hashlib
import hmac
import ipaddress
import json
import os
import sys
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def find_country(data, key):
    key = key.strip().lower()
    for country in data["countries"]:
        if country["code"].lower() == key or any(n.lower() == key for n in country["names"].values()):
            return country
    return None


def country_names(data):
    # id -> [prefixed code, "language=name", ...], the form CountryPickerService.Update reads
    return {"Names": {str(i + 1): ["iso:" + c["code"]] + [lang + "=" + name for lang, name in c["names"].items()]
                      for i, c in enumerate(data["countries"])}}


def country_ranges(data, key):
    country = find_country(data, key)
    if country is None:
        return None
    return {"CountryRanges": {"Ranges": [r["range"] for r in country["ranges"]]}}


def reports_by_address(data):
    result = {}
    for report in data["reports"]:
        entry = result.setdefault(report["ip"], {"count": 0, "time": ""})
        entry["count"] += 1
        entry["time"] = max(entry["time"], report["time"])
    return result


def naughty_list(data):
    # addresses reported more than once, most reported first
    by_ip = reports_by_address(data)
    ips = sorted((ip for ip, e in by_ip.items() if e["count"] > 1), key=lambda ip: (-by_ip[ip]["count"], ip))
    return {"BannedIPAddresses": [{"IPAddress": ip} for ip in ips]}


def recent_ban_list(data):
    # each reported address once, last reported first
    by_ip = reports_by_address(data)
    ips = sorted(by_ip, key=lambda ip: (by_ip[ip]["time"], ip), reverse=True)
    return {"RecentBannedIPAddresses": [{"IPAddress": ip} for ip in ips]}


def geography(data, ip):
    try:
        address = ipaddress.ip_address(ip.strip())
    except ValueError:
        return {"Geography": None}
    for country in data["countries"]:
        for r in country["ranges"]:
            network = ipaddress.ip_network(r["range"])
            if address.version == network.version and address in network:
                return {"Geography": {"City": r.get("city"), "Region": r.get("region"),
                                      "Country": country["code"], "ISP": r.get("isp")}}
    # an address no range holds is answered too, with its fields empty
    return {"Geography": {"City": None, "Region": None, "Country": None, "ISP": None}}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("cloudapi: " + (fmt % args) + "\n")

    def signed(self):
        server = self.server
        public_key = self.headers.get("X-IPBAN-API-KEY", "")
        timestamp = self.headers.get("X-IPBAN-TIMESTAMP", "")
        signature = self.headers.get("X-IPBAN-SIGNATURE", "")
        if not hmac.compare_digest(public_key.encode(), server.public_key.encode()) or not timestamp.isdigit():
            return False
        if abs(int(timestamp) - time.time() * 1000) > 5 * 60 * 1000:
            return False
        expected = hmac.new(server.private_key.encode(), timestamp.encode(), hashlib.sha256).hexdigest()
        return hmac.compare_digest(signature.lower().encode(), expected.encode())

    def reply(self, status, body):
        payload = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        parts = path.strip("/").split("/", 2)
        if len(parts) < 2 or parts[0].lower() != "api":
            return self.reply(404, {"Error": True, "Message": "Not found"})
        action = parts[1].lower()
        argument = urllib.parse.unquote(parts[2]) if len(parts) > 2 else ""
        if action != "countrynames" and not self.signed():
            return self.reply(401, {"Error": True, "Message": "Bad or missing key pair signature"})
        data = load(self.server.data_path)
        if action == "countrynames":
            return self.reply(200, country_names(data))
        if action == "ipcountryranges":
            ranges = country_ranges(data, argument)
            return self.reply(200, ranges) if ranges else self.reply(404, {"Error": True, "Message": "Unknown country"})
        if action == "naughtylist":
            return self.reply(200, naughty_list(data))
        if action == "recentbanlist":
            return self.reply(200, recent_ban_list(data))
        if action == "lookupipaddresses":
            return self.reply(200, {"IPAddresses": [geography(data, ip) for ip in argument.split(",") if ip.strip()]})
        return self.reply(404, {"Error": True, "Message": "Not found"})


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the cloud data API")
    parser.add_argument("--public-key", required=True)
    parser.add_argument("--private-key", required=True)
    parser.add_argument("--port", type=int, default=52665)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "cloudapi-data.json"))
    args = parser.parse_args()
    if not args.public_key.strip() or not args.private_key.strip():
        parser.error("the key pair must not be blank")
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.public_key, server.private_key, server.data_path = args.public_key, args.private_key, args.data
    print("listening http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

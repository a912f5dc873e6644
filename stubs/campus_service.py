#!/usr/bin/env python3
# Stands in for the campus web service on software.campus.example, which can't be had here.
# GET /non-campus/ipinfo.php (http, port 80) answers the caller's address and whether it lies in
# the campus networks of campus_service.ini. POST /non-campus/outer_v2.php (https, port 443) is a
# plain stand-in for the sign-in: it checks u_id and password against the accounts of
# campus_service.ini and opens no firewall.
# Usage: campus_service.py CERT_FILE KEY_FILE
import configparser
import ipaddress
import json
import os
import ssl
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

settings = configparser.ConfigParser()
settings.optionxform = str
settings.read(os.path.join(os.path.dirname(os.path.abspath(__file__)), "campus_service.ini"), encoding="utf-8")
CAMPUS_NETWORKS = [ipaddress.ip_network(n) for n in settings["campus"]["networks"].split()]
ACCOUNTS = dict(settings["accounts"])


class Handler(BaseHTTPRequestHandler):
    def answer(self, success, message, data):
        body = json.dumps({"success": success, "message": message, "data": data}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.split("?")[0] != "/non-campus/ipinfo.php":
            return self.send_error(404)
        ip = self.client_address[0]
        on_campus = any(ipaddress.ip_address(ip) in network for network in CAMPUS_NETWORKS)
        self.answer(True, "", {"ip": ip, "isSchoolNetwork": on_campus})

    def do_POST(self):
        if self.path.split("?")[0] != "/non-campus/outer_v2.php":
            return self.send_error(404)
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        u_id = form.get("u_id", "")
        if u_id in ACCOUNTS and ACCOUNTS[u_id] == form.get("password"):
            return self.answer(True, "", {"u_id": u_id})
        # The line break is a backslash and an n, as the service's PHP writes it into its JSON.
        self.answer(False, "帳號或密碼錯誤！\\nWrong account or password!", None)


def main(cert_file, key_file):
    http = ThreadingHTTPServer(("127.0.0.1", 80), Handler)
    https = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert_file, key_file)
    https.socket = context.wrap_socket(https.socket, server_side=True)
    threading.Thread(target=http.serve_forever, daemon=True).start()
    https.serve_forever()


if __name__ == "__main__":
    main(*sys.argv[1:3])

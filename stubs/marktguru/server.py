"""Stand-in for the Marktguru servers that MarktguruDesktopProxy calls (keys service, marktguru.de home page, offers API).

A proxy on 127.0.0.1: it answers CONNECT for those three hosts only, speaks TLS in the tunnel with a
certificate from a CA made at start, and answers the requests itself. It never connects out.
Usage: server.py DIR  (writes ca.pem into DIR, then prints its port)
"""
import json
import os
import secrets
import ssl
import string
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlsplit

HOSTS = ("keys-service.example", "www.marktguru.de", "api.marktguru.de")
ALPHABET = string.ascii_letters + string.digits
API_KEY = "".join(secrets.choice(ALPHABET) for _ in range(32))
CLIENT_KEY = "".join(secrets.choice(ALPHABET) for _ in range(32))
OFFERS = json.loads((Path(__file__).parent / "offers.json").read_text(encoding="utf-8"))


def make_tls_context(folder: Path) -> ssl.SSLContext:
    def openssl(*args):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", *args],
                       check=True, capture_output=True)

    openssl("-keyout", folder / "ca.key", "-out", folder / "ca.pem", "-subj", "/CN=Marktguru stand-in CA")
    openssl("-keyout", folder / "host.key", "-out", folder / "host.pem", "-subj", "/CN=marktguru stand-in",
            "-CA", folder / "ca.pem", "-CAkey", folder / "ca.key",
            "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(folder / "host.pem", folder / "host.key")
    return context


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def send(self, status, body, content_type="application/json"):
        data = body.encode("utf-8") if isinstance(body, str) else json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


class Site(Handler):
    """Answers the requests inside a tunnel, by the Host header."""

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if host == "keys-service.example" and url.path == "/api/marktguru.php" and query.get("action") == "keys":
            if os.environ.get("MARKTGURU_STUB_KEYS_SERVICE") == "down":
                return self.send(503, {"error": "down"})
            return self.send(200, {"apiKey": API_KEY, "clientKey": CLIENT_KEY})
        if host == "www.marktguru.de" and url.path == "/":
            page = ('<!doctype html><html><head><title>marktguru</title><script>'
                    f'window.config = {{"x-apikey": "{API_KEY}", "x-clientkey": "{CLIENT_KEY}"}};'
                    '</script></head><body></body></html>')
            return self.send(200, page, "text/html; charset=utf-8")
        if host == "api.marktguru.de" and url.path == "/api/v1/offers/search":
            if self.headers.get("x-apikey") != API_KEY or self.headers.get("x-clientkey") != CLIENT_KEY:
                return self.send(401, {"error": "unauthorized"})
            q = query.get("q", "").lower()
            if not q or not query.get("zipCode"):
                return self.send(400, {"error": "q and zipCode are required"})
            found = [o for o in OFFERS if q in o["product"]["name"].lower()]
            offset, limit = int(query.get("offset", 0)), int(query.get("limit", 10))
            return self.send(200, {"totalResults": len(found), "results": found[offset:offset + limit]})
        self.send(404, {"error": "not_found"})


class Proxy(Handler):
    def do_CONNECT(self):
        self.close_connection = True
        host, _, port = self.path.rpartition(":")
        if host not in HOSTS or port != "443":
            return self.send(502, {"error": "unknown_host"})
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        tunnel = self.server.tls.wrap_socket(self.connection, server_side=True)
        Site(tunnel, self.client_address, self.server)
        tunnel.close()


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
    server.daemon_threads = True
    server.tls = make_tls_context(Path(sys.argv[1]))
    print(server.server_address[1], flush=True)
    server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the File Convert update and report service, https://download.calmedex.example/fileconvert/api.php,
on 127.0.0.1:443 with the certificate that prerequisites.sh makes for that name. It holds no release
signed with the maker's key, so action=manifest never offers one; action=report keeps each report it
accepts as <id>.json in its folder.

Usage: python3 service.py [REPORT_FOLDER]
"""
import json
import os
import ssl
import sys
import tempfile
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

CERTIFICATE = "/etc/fileconvert-service"
folder = sys.argv[1] if len(sys.argv) > 1 else os.path.join(tempfile.gettempdir(), "fileconvert-reports")


class Service(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def action(self):
        url = urlsplit(self.path)
        return parse_qs(url.query).get("action", [""])[0] if url.path == "/fileconvert/api.php" else None

    def do_GET(self):
        if self.action() != "manifest":
            return self.answer(404, {"ok": False})
        self.answer(200, {"available": False})

    def do_POST(self):
        if self.action() != "report":
            return self.answer(404, {"ok": False})
        try:
            report = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            report = None
        description = report.get("description") if isinstance(report, dict) else None
        if report is None or report.get("schema_version") != 1 or not isinstance(description, str) or not 3 <= len(description) <= 3000:
            return self.answer(200, {"ok": False})
        report_id = uuid.uuid4().hex
        with open(os.path.join(folder, report_id + ".json"), "w", encoding="utf-8") as file:
            json.dump(report, file, ensure_ascii=False)
        self.answer(200, {"ok": True, "id": report_id})


os.makedirs(folder, exist_ok=True)
server = ThreadingHTTPServer(("127.0.0.1", 443), Service)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(CERTIFICATE, "cert.pem"), os.path.join(CERTIFICATE, "key.pem"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving", flush=True)
server.serve_forever()

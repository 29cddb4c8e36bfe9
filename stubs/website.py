#!/usr/bin/env python3
"""Stand-in for the Solbenor Tools website and licence server that FrameLift calls (AppConfig.Website,
set by FRAMELIFT_API). Listens on 127.0.0.1 only and prints its address first.

    python3 stubs/website.py [PORT]     (PORT 0 takes a free one; 8765 by default)

- POST /api/activate and /api/portal: the licence server, which always refuses (403, invalid_key).
- POST /api/report: saves the problem report's form fields and screenshot under the temp folder.
- GET /framelift/version.json: the newest FrameLift-Setup-<version>.exe in website/framelift/ beside
  this file, with its size and sha256; GET /framelift/<file> serves that file.
"""
import email.parser
import email.policy
import hashlib
import json
import os
import re
import sys
import tempfile
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RELEASES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "website", "framelift")
REPORTS = os.path.join(tempfile.gettempdir(), "framelift-reports")
INSTALLER = re.compile(r"^FrameLift-Setup-(\d+(?:\.\d+)*)\.exe$")


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json"):
        data = json.dumps(body).encode() if kind == "application/json" else body
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path in ("/api/activate", "/api/portal"):
            self.answer(403, {"error": "invalid_key", "message": "That license key isn't valid."})
        elif self.path == "/api/report":
            self.answer(200, {"message": "Thanks! Your report was saved as " + save_report(self.headers["Content-Type"], body) + "."})
        else:
            self.answer(404, {"error": "not_found", "message": "No such page."})

    def do_GET(self):
        path = self.path.split("?")[0]
        releases = sorted((tuple(int(n) for n in m.group(1).split(".")), m.group(1), m.group(0))
                          for m in map(INSTALLER.match, os.listdir(RELEASES)) if m)
        if path == "/framelift/version.json" and releases:
            _, version, name = releases[-1]
            with open(os.path.join(RELEASES, name), "rb") as f:
                data = f.read()
            self.answer(200, {"version": version, "url": "/framelift/" + name,
                              "sha256": hashlib.sha256(data).hexdigest(), "size": len(data),
                              "notes": "FrameLift " + version})
        elif path.startswith("/framelift/") and path[11:] in [name for _, _, name in releases]:
            with open(os.path.join(RELEASES, path[11:]), "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")
        else:
            self.answer(404, {"error": "not_found", "message": "No such page."})


def save_report(content_type, body):
    """Writes the form's fields to fields.json and its screenshot to screenshot.png in a new folder."""
    form = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
    name = time.strftime("%Y%m%d-%H%M%S-") + os.urandom(3).hex()
    folder = os.path.join(REPORTS, name)
    os.makedirs(folder)
    fields = {}
    for part in form.iter_parts():
        if part.get_filename():
            with open(os.path.join(folder, "screenshot.png"), "wb") as f:
                f.write(part.get_payload(decode=True))
        else:
            fields[part.get_param("name", header="content-disposition")] = part.get_payload(decode=True).decode("utf-8", "replace").strip()
    with open(os.path.join(folder, "fields.json"), "w", encoding="utf-8") as f:
        json.dump(fields, f, indent=2)
    return name


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler)
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the receiving system that HttpStorageLocation posts files to.

No package serves that system, so this small server takes its place for tests and trials:
it accepts a POST whose body is multipart/form-data (fields user, password, system, encoding
and a file part), stores the file under STORE_DIR/<path>/<file name>, and answers with JSON
telling what it received: file name, size, system, user, encoding. A body that is not
multipart with a boundary is refused with 400.

Usage: receiver.py HOST PORT STORE_DIR
"""
import json
import os
import sys
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Receiver(BaseHTTPRequestHandler):
    store_dir = "."

    def do_POST(self):
        content_type = self.headers.get("Content-Type", "")
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if not content_type.startswith("multipart/form-data") or "boundary=" not in content_type:
            return self.answer(400, {"error": "multipart/form-data with a boundary expected", "contentType": content_type})
        message = BytesParser(policy=HTTP).parsebytes(b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
        fields, received = {}, None
        for part in message.iter_parts():
            name = part.get_param("name", header="content-disposition")
            filename = part.get_filename()
            data = part.get_payload(decode=True) or b""
            if filename is not None:
                folder = os.path.join(self.store_dir, self.path.strip("/"))
                os.makedirs(folder, exist_ok=True)
                with open(os.path.join(folder, os.path.basename(filename)), "wb") as f:
                    f.write(data)
                received = {"fileName": filename, "size": len(data)}
            else:
                fields[name] = data.decode("utf-8")
        if received is None:
            return self.answer(400, {"error": "no file part"})
        received.update(system=fields.get("system"), user=fields.get("user"), encoding=fields.get("encoding"))
        self.answer(200, received)

    def answer(self, status, payload):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    host, port, Receiver.store_dir = sys.argv[1], int(sys.argv[2]), sys.argv[3]
    ThreadingHTTPServer((host, port), Receiver).serve_forever()

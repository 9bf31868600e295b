#!/usr/bin/env python3
"""Stand-in for the outside system behind Station:Webhook:Url.

Listens on 127.0.0.1 at the port its command line names and prints each JSON body it receives.
Usage: python3 stubs/webhook_receiver.py 5081, with Station:Webhook:Url http://127.0.0.1:5081/weighings
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Receiver(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            print(json.dumps(json.loads(body), indent=2, ensure_ascii=False), flush=True)
        except ValueError:
            print(body.decode("utf-8", "replace"), flush=True)
        self.send_response(204)
        self.end_headers()

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Receiver).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the update server, which can't be had here.

    update_server.py FOLDER [PORT]

Serves the files of FOLDER (the feeds, such as Stable/appcast.xml, and the release files) over
HTTP on 127.0.0.1 for GET. Every POST, the keyed download of a licensed module, is answered 401
after its body is read: it stands in for the license-checking download server, which always
refuses here. dsa_priv.pem beside it is the development key that signs the releases it serves.
"""
import functools
import http.server
import sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        self.send_error(401, "license refused")


if __name__ == "__main__":
    folder = sys.argv[1]
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8734
    handler = functools.partial(Handler, directory=folder)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()

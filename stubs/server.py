#!/usr/bin/env python3
# Stand-in for the update server: serves the files of a folder on 127.0.0.1.
# Stand-in for Mixpanel's tracking service too: answers GET /track/?data=... with 1 and prints the event it decodes.
# Usage: python3 stubs/server.py FOLDER PORT
import base64, functools, json, sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Handler(SimpleHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/track/":
            return super().do_GET()
        event = json.loads(base64.b64decode(parse_qs(url.query)["data"][0]))
        print(json.dumps(event), flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "1")
        self.end_headers()
        self.wfile.write(b"1")


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), functools.partial(Handler, directory=sys.argv[1])).serve_forever()

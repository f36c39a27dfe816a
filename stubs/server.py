#!/usr/bin/env python3
# Stand-in for the update server: serves the files of a folder on 127.0.0.1.
# Usage: python3 stubs/server.py FOLDER PORT
import functools, sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), functools.partial(SimpleHTTPRequestHandler, directory=sys.argv[1])).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the update web server: serves FOLDER over HTTP on 127.0.0.1:PORT, answering GET
and HEAD and honouring If-Modified-Since (304). A proxied request's absolute URL is taken as its
path, so the updater reaches it through http_proxy. Usage: update_server.py FOLDER PORT"""
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


folder, port = sys.argv[1], int(sys.argv[2])
handler = functools.partial(Handler, directory=folder)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the vendor's content server behind ConfigUrl (http://config.example/rss/config.xml).

Serves the files of a folder by host and path: a request for http://HOST/PATH answers with
ROOT/HOST/PATH. The programs reach it through http_proxy (then the request line carries the whole
URL); feeds on 127.0.0.1 come direct (no_proxy) and are looked up under ROOT/127.0.0.1.
Last-Modified and If-Modified-Since (304) come from the files' times, as on a web server.

usage: content_server.py [--root FOLDER] [--port PORT]
"""
import argparse
import http.server
import os
import posixpath
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        url = urllib.parse.urlsplit(path)
        host = url.hostname if url.scheme else (self.headers.get("Host") or "").split(":")[0]
        parts = [p for p in posixpath.normpath(urllib.parse.unquote(url.path)).split("/") if p not in ("", ".", "..")]
        return os.path.join(self.directory, host or "_", *parts)

    def list_directory(self, path):
        self.send_error(404, "Not found")
        return None


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "content"))
    parser.add_argument("--port", type=int, default=8642)
    args = parser.parse_args()
    root = os.path.abspath(args.root)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port),
                                             lambda *a, **k: Handler(*a, directory=root, **k))
    print("content server on 127.0.0.1:%d serving %s" % (args.port, root), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

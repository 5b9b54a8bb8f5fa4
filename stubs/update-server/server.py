# Stand-in for the vendor's version server (http://www.addin-vendor.example/aeversion2.txt), written
# from Manager.CheckUpdates: an HTTP proxy that answers every GET, proxied (absolute URL) or plain,
# with the file of the same base name from this folder, 404 when absent.
# Start: python3 stubs/update-server/server.py 8080, then run the add-in with http_proxy=http://127.0.0.1:8080
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

FOLDER = os.path.dirname(os.path.abspath(__file__))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        name = os.path.basename(urlsplit(self.path).path)
        path = os.path.join(FOLDER, name)
        if not name or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
HTTPServer(("127.0.0.1", port), Handler).serve_forever()

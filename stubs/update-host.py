# Stands in for the product's update host: serves the files of one folder over HTTP on localhost.
# Usage: python3 stubs/update-host.py PORT FOLDER
import http.server
import os
import sys
import urllib.parse

folder = sys.argv[2]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        print(self.path, flush=True)
        name = os.path.basename(urllib.parse.urlsplit(self.path).path)
        path = os.path.join(folder, name)
        if not name or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(("localhost", int(sys.argv[1])), Handler).serve_forever()

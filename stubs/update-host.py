# Stands in for the product's update host: serves the files of one folder on localhost, as the proxy
# that a client's CONNECT reaches and, through that tunnel, over HTTPS with the given certificate.
# Usage: python3 stubs/update-host.py PORT FOLDER CERTFILE KEYFILE
import http.server
import os
import ssl
import sys
import urllib.parse

folder = sys.argv[2]
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(sys.argv[3], sys.argv[4])


class Handler(http.server.BaseHTTPRequestHandler):
    tunnel = ""

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.tunnel = "https://" + self.path
        self.request = tls.wrap_socket(self.request, server_side=True)
        self.setup()
        self.close_connection = False

    def do_GET(self):
        print(self.tunnel + self.path, flush=True)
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

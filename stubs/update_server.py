# Stand-in update server: serves the files of a folder by URL path on 127.0.0.1; WebX reaches it
# through http_proxy=http://127.0.0.1:PORT, so requests come with the whole URL.
#   update_server.py PORT FOLDER
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.join(sys.argv[2], urllib.parse.urlsplit(self.path).path.lstrip("/"))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

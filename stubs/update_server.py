#!/usr/bin/env python3
# Stand-in for the update server behind http://updates.example:8080/soft/ (not to be had here):
# serves the files of the folder it is given (numero.txt, package.zip) at /soft/ on 127.0.0.1:8080,
# for GET and POST, and answers 404 for a file that isn't there.
# Usage: python3 stubs/update_server.py FOLDER
import http.server, os, sys

folder = os.path.abspath(sys.argv[1])


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.split('?')[0]
        file = name[len('/soft/'):]
        path = os.path.join(folder, file)
        if not name.startswith('/soft/') or '/' in file or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, 'rb') as f:
            data = f.read()
        self.send_response(200)
        self.send_header('Content-Type', 'application/octet-stream')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        self.do_GET()


http.server.ThreadingHTTPServer(('127.0.0.1', 8080), Handler).serve_forever()

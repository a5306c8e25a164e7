#!/usr/bin/env python3
"""Stand-in for SelvaFen's update server (the release channel, which has no real address in this program).

Serves on 127.0.0.1 a release manifest at /manifest.json and an installer file at /setup.exe. The manifest
carries the SHA-256 of the installer it serves, computed here. Point the window at it with
SELVAFEN_UPDATES=http://127.0.0.1:<port>/manifest.json.

    python3 stubs/update-server/serve.py [--port 8765] [--version 9.0.0] [--important] [--installer FILE]

Without --installer it serves a small placeholder file (not a real Inno Setup installer: the download and its
check work, starting it does not).
"""
import argparse
import hashlib
import http.server
import json
from datetime import date

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument('--port', type=int, default=8765)
parser.add_argument('--version', default='9.0.0')
parser.add_argument('--important', action='store_true')
parser.add_argument('--installer', help='file served as the installer')
args = parser.parse_args()

if args.installer:
    with open(args.installer, 'rb') as f:
        installer = f.read()
else:
    installer = f'SelvaFen {args.version} stand-in installer\n'.encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == '/manifest.json':
            base = f'http://127.0.0.1:{self.server.server_address[1]}'
            body = json.dumps({
                'Version': args.version,
                'Date': date.today().isoformat(),
                'Important': args.important,
                'Notes': {'en': f'SelvaFen {args.version} (stand-in release).'},
                'Url': f'{base}/setup.exe',
                'Sha256': hashlib.sha256(installer).hexdigest(),
            }, indent=2).encode()
            kind = 'application/json'
        elif self.path == '/setup.exe':
            body, kind = installer, 'application/octet-stream'
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
print(f'SELVAFEN_UPDATES=http://127.0.0.1:{server.server_address[1]}/manifest.json', flush=True)
server.serve_forever()

# Stand-in for the catalogue server (ebook-api), which is a remote web service that can't be had
# here. It serves what DATADIR holds, read anew on each request: tables.json, a JSON object of
# record lists by endpoint or table name, and the image files under files/.
# Usage: python3 server.py PORT DATADIR   (bound to 127.0.0.1)
import base64, hashlib, json, os, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = '/index.php/Admin/Ebookapi/'
DATADIR = sys.argv[2]


def tables():
    with open(os.path.join(DATADIR, 'tables.json'), encoding='utf-8') as f:
        return json.load(f)


def find_file(name):
    # A file is named by its path under files/ with "." as "_" and then "/" as "___", as the
    # client encodes it.
    root = os.path.join(DATADIR, 'files')
    for folder, _, names in os.walk(root):
        for n in names:
            path = os.path.join(folder, n)
            rel = os.path.relpath(path, root).replace(os.sep, '/')
            if rel.replace('.', '_').replace('/', '___') == name:
                return path
    return None


class Handler(BaseHTTPRequestHandler):
    def send(self, body, status=200, kind='application/json; charset=utf-8'):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_json(self, value):
        self.send(json.dumps(value, ensure_ascii=False).encode('utf-8'))

    def route(self):
        path = urllib.parse.urlsplit(self.path).path
        if not path.startswith(PREFIX):
            return None
        return path[len(PREFIX):].split('/')

    def do_GET(self):
        parts = self.route()
        if parts and parts[0] in ('getmd5', 'getfile') and len(parts) == 3 and parts[1] == 'file':
            path = find_file(urllib.parse.unquote(parts[2]))
            if path is None:
                return self.send(b'no such file', 404, 'text/plain')
            with open(path, 'rb') as f:
                data = f.read()
            if parts[0] == 'getmd5':
                return self.send(hashlib.md5(data).hexdigest().encode('ascii'), kind='text/plain')
            return self.send(data, kind='application/octet-stream')
        records = tables().get(parts[0]) if parts else None
        if records is None:
            return self.send(b'no such endpoint', 404, 'text/plain')
        rest = [p for p in parts[1:] if p]
        if len(rest) == 2 and rest[0] == 'querystr':
            leibie = urllib.parse.unquote(rest[1])
            records = [r for r in records if r.get('leibie') == leibie]
        elif rest:
            return self.send(b'no such address', 404, 'text/plain')
        self.send_json(records)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if self.route() != ['commonquery', 'querystr']:
            return self.send(b'no such address', 404, 'text/plain')
        columns, _, table = base64.b64decode(body).decode('utf-8').rpartition(' from ')
        records = tables().get(table.strip())
        if records is None:
            return self.send(b'no such table', 500, 'text/plain')
        names = [c.strip() for c in columns.split(',')]
        self.send_json([{n: r.get(n) for n in names} for r in records])


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()

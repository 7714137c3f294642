"""A plain stand-in for the backup appliance's local HTTP API and for the freegeoip.net lookup:
each GET is answered, as application/json, with the value that DATA.json holds under the request's
target without its leading slash (path and query), else under its path alone, else 404. A request
in absolute form, as a proxy receives it, is looked up by host and path (freegeoip.net/json/).
A start_date in the query that isn't a MM/dd/yy date is answered with 400.

Usage: python3 stubs/appliance.py DATA.json    (listens on 127.0.0.1:80)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from datetime import datetime
from urllib.parse import parse_qs, urlsplit

with open(sys.argv[1]) as f:
    DATA = json.load(f)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        url = urlsplit(self.path)
        if url.netloc:
            keys = [url.netloc + url.path]
        else:
            keys = [self.path.lstrip("/"), url.path.lstrip("/")]
        key = next((k for k in keys if k in DATA), None)
        data = json.dumps(DATA[key]).encode() if key else b'{"error": "not found"}'
        status = 200 if key else 404
        try:
            for date in parse_qs(url.query).get("start_date", []):
                datetime.strptime(date, "%m/%d/%y")
        except ValueError:
            data, status = b'{"error": "bad start_date"}', 400
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("127.0.0.1", 80), Handler).serve_forever()

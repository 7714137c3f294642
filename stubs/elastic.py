"""A small replacement for the Elasticsearch server, answering only what elkcollect calls through
NEST 7.17.5: GET / (the product check), HEAD / (the ping) and PUT /INDEX/_doc/ID, which stores the
document as FOLDER/INDEX/ID.json. Requests without the basic auth USER:PASS get 401.

Usage: python3 stubs/elastic.py FOLDER USER PASS    (listens on 127.0.0.1:9200)
"""
import base64
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

FOLDER, USER, PASS = sys.argv[1:4]
AUTH = "Basic " + base64.b64encode((USER + ":" + PASS).encode()).decode()
ROOT = {"name": "stub", "cluster_name": "elkcollect", "tagline": "You Know, for Search",
        "version": {"number": "7.17.5", "build_flavor": "default"}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("X-elastic-product", "Elasticsearch")
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def allowed(self):
        if self.headers.get("Authorization") == AUTH:
            return True
        self.answer(401, {"error": "unauthorized", "status": 401})
        return False

    def do_GET(self):
        if self.allowed():
            if urlsplit(self.path).path == "/":
                self.answer(200, ROOT)
            else:
                self.answer(404, {"error": "not found", "status": 404})

    do_HEAD = do_GET

    def do_PUT(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not self.allowed():
            return
        parts = urlsplit(self.path).path.strip("/").split("/")
        if len(parts) != 3 or parts[1] != "_doc":
            return self.answer(404, {"error": "not found", "status": 404})
        index, doc_id = unquote(parts[0]), unquote(parts[2])
        os.makedirs(os.path.join(FOLDER, index), exist_ok=True)
        path = os.path.join(FOLDER, index, doc_id + ".json")
        created = not os.path.exists(path)
        with open(path, "wb") as f:
            f.write(body)
        self.answer(201 if created else 200, {"_index": index, "_id": doc_id, "_version": 1,
                                              "result": "created" if created else "updated"})


ThreadingHTTPServer(("127.0.0.1", 9200), Handler).serve_forever()

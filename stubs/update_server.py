#!/usr/bin/env python3
"""Stand-in for the launcher's update server: serves one folder of game files over HTTP on
127.0.0.1, plus a manifest.json computed at start from that folder's files.

    python3 stubs/update_server.py FOLDER PORT VERSION
"""
import datetime, functools, hashlib, http.server, json, os, sys

folder, port, version = os.path.abspath(sys.argv[1]), int(sys.argv[2]), sys.argv[3]
base_url = f"http://127.0.0.1:{port}"


def file_entry(path):
    with open(path, "rb") as f:
        sha256 = hashlib.sha256(f.read()).hexdigest()
    return {"path": os.path.relpath(path, folder).replace(os.sep, "/"), "size": os.path.getsize(path), "sha256": sha256}


manifest = json.dumps({
    "version": version,
    "baseUrl": base_url,
    "generated": datetime.datetime.now(datetime.timezone.utc).isoformat(),
    "files": [file_entry(os.path.join(root, name)) for root, _, names in sorted(os.walk(folder)) for name in sorted(names)],
}, indent=2).encode()


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/manifest.json":
            return super().do_GET()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(manifest)))
        self.end_headers()
        self.wfile.write(manifest)


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
print(f"Serving {folder} with manifest {base_url}/manifest.json", flush=True)
server.serve_forever()

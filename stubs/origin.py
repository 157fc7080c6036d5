#!/usr/bin/env python3
# A stand-in for the game's web origin, which cannot be had here: it serves
# FOLDER's files and a /build.json made from them at each request, in the form
# the launcher's Manifest.Parse reads, and optionally a newer launcher.
# Usage: python3 stubs/origin.py FOLDER PORT [LAUNCHER BUILD]   (on 127.0.0.1)
import functools, hashlib, http.server, json, os, sys, urllib.parse

folder, port = sys.argv[1], int(sys.argv[2])
launcher = sys.argv[3] if len(sys.argv) > 4 else None
launcher_path = "launcher/" + os.path.basename(launcher) if launcher else None


def digest(data):
    return hashlib.sha256(data).hexdigest()


def manifest():
    files = []
    for base, _, names in os.walk(folder):
        for name in names:
            with open(os.path.join(base, name), "rb") as f:
                data = f.read()
            path = os.path.relpath(os.path.join(base, name), folder).replace(os.sep, "/")
            files.append([path, digest(data)[:16], len(data)])
    files.sort()
    m = {"format": 1, "build": digest(json.dumps(files).encode())[:12], "size": sum(f[2] for f in files), "files": files}
    if launcher:
        with open(launcher, "rb") as f:
            data = f.read()
        m["launcher"] = {"build": int(sys.argv[4]), "path": launcher_path, "sha256": digest(data), "size": len(data)}
    return json.dumps(m).encode()


class Origin(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        if path == "/build.json":
            self.answer(manifest(), "application/json")
        elif launcher and path == "/" + launcher_path:
            with open(launcher, "rb") as f:
                self.answer(f.read(), "application/octet-stream")
        else:
            super().do_GET()   # FOLDER's files, the query ignored, "/" giving index.html

    def answer(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Origin, directory=folder)).serve_forever()

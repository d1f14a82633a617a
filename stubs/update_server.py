#!/usr/bin/env python3
"""Stand-in for the build board server that update.exe talks to (not the real server).

Serves, from the files under --root, on 127.0.0.1 only:
  DIR/<boardKey>/builds/<versionKey>.zip                          full packages
  DIR/<boardKey>/patches/<fromVersionKey>__<targetVersionKey>.zip  patches
Versions are ordered by their names (ordinal); the last full package is the latest.

  GET /api/builds/latest?boardKey=...                     latest full package, 404 when none
  GET /api/builds/patch-chain?boardKey=...&fromVersionKey=...  update plan
  GET /files/<boardKey>/<builds|patches>/<name>.zip       the zip's bytes

Usage: python3 stubs/update_server.py --root DIR --port N
"""
import argparse
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit


def zip_names(folder):
    if not os.path.isdir(folder):
        return []
    return sorted(name[:-4] for name in os.listdir(folder) if name.endswith(".zip"))


class Handler(BaseHTTPRequestHandler):
    def file_info(self, board, kind, name):
        path = os.path.join(self.server.root, board, kind, name + ".zip")
        return {
            "downloadUrl": "http://127.0.0.1:%d/files/%s/%s/%s" % (
                self.server.server_port, quote(board), kind, quote(name + ".zip")),
            "fileName": name + ".zip",
            "fileSize": os.path.getsize(path),
        }

    def build_info(self, board, version):
        info = self.file_info(board, "builds", version)
        info["versionKey"] = version
        return info

    def patch_chain(self, board, start, latest):
        patches = [name.split("__", 1) for name in zip_names(os.path.join(self.server.root, board, "patches"))
                   if "__" in name]
        paths = [[start]]
        seen = {start}
        while paths:
            path = paths.pop(0)
            if path[-1] == latest:
                return list(zip(path, path[1:]))
            for source, target in patches:
                if source == path[-1] and target not in seen:
                    seen.add(target)
                    paths.append(path + [target])
        return None

    def send_json(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        board = query.get("boardKey", [""])[0]
        builds = zip_names(os.path.join(self.server.root, board, "builds")) if board else []
        latest = builds[-1] if builds else None

        if url.path == "/api/builds/latest":
            if latest is None:
                return self.send_json(404, {"message": "no build"})
            return self.send_json(200, {"build": self.build_info(board, latest)})

        if url.path == "/api/builds/patch-chain":
            if latest is None:
                return self.send_json(200, {"success": False, "reason": "no build"})
            start = query.get("fromVersionKey", [""])[0]
            chain = self.patch_chain(board, start, latest) if start and start != latest else None
            steps = [dict(self.file_info(board, "patches", source + "__" + target),
                          fromVersionKey=source, targetVersionKey=target) for source, target in chain or []]
            return self.send_json(200, {
                "success": True,
                "strategy": "patch" if steps else "full",
                "upToDate": start == latest,
                "latestVersionKey": latest,
                "latestBuild": self.build_info(board, latest),
                "steps": steps,
            })

        parts = [unquote(part) for part in url.path.split("/")[1:]]
        if len(parts) == 4 and parts[0] == "files" and parts[2] in ("builds", "patches"):
            path = os.path.join(self.server.root, parts[1], parts[2], parts[3])
            if os.path.isfile(path):
                with open(path, "rb") as handle:
                    data = handle.read()
                self.send_response(200)
                self.send_header("Content-Type", "application/zip")
                self.send_header("Content-Length", str(len(data)))
                self.end_headers()
                self.wfile.write(data)
                return
        self.send_json(404, {"message": "not found"})


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--root", required=True)
    parser.add_argument("--port", type=int, required=True)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.root = os.path.abspath(args.root)
    print("update_server: http://127.0.0.1:%d root=%s" % (args.port, server.root), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

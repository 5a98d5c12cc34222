#!/usr/bin/env python3
"""Stand-in for the community's web and game server, on 127.0.0.1.

HTTP: serves a folder (stubs/data by default). A folder's repository.json, where the folder has
none of its own, is computed from its files: x.gz is listed as x, with SizeCompressed.
UDP: answers A2S_INFO queries with the game, map and players given on the command line.
"""
import argparse, gzip, hashlib, http.server, json, os, socket, struct, threading

LISTED_APART = {"repository.json", "rules.json"}


def repository(folder):
    files = []
    for directory, _, names in os.walk(folder):
        for name in sorted(names):
            path = os.path.join(directory, name)
            relative = os.path.relpath(path, folder).replace(os.sep, "/")
            if relative in LISTED_APART:
                continue
            with open(path, "rb") as f:
                data = f.read()
            compressed = 0
            if relative.endswith(".gz"):
                relative, compressed, data = relative[:-3], len(data), gzip.decompress(data)
            files.append({"Path": relative, "Size": len(data), "SizeCompressed": compressed,
                          "Hash": hashlib.sha256(data).hexdigest()})
    return {"Files": files}


def handler(root):
    class Handler(http.server.SimpleHTTPRequestHandler):
        def __init__(self, *args, **kwargs):
            super().__init__(*args, directory=root, **kwargs)

        def do_GET(self):
            path = self.translate_path(self.path)
            if os.path.basename(path) == "repository.json" and not os.path.exists(path) \
                    and os.path.isdir(os.path.dirname(path)):
                body = json.dumps(repository(os.path.dirname(path))).encode()
                self.send_response(200)
                self.send_header("Content-Type", "application/json")
                self.send_header("Content-Length", str(len(body)))
                self.end_headers()
                self.wfile.write(body)
            else:
                super().do_GET()

    return Handler


def answer_a2s(sock, args):
    def text(value):
        return value.encode() + b"\0"

    info = (b"\xff\xff\xff\xffI\x11" + text(args.name) + text(args.map) + text("arma3") + text(args.game)
            + struct.pack("<hBBB", 0, args.players, args.max_players, 0) + b"dl\0\0" + text("1.0"))
    while True:
        data, address = sock.recvfrom(1400)
        if data.startswith(b"\xff\xff\xff\xffTSource Engine Query\0"):
            sock.sendto(info, address)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "data"))
    parser.add_argument("--http-port", type=int, default=8480)
    parser.add_argument("--query-port", type=int, default=2303)
    parser.add_argument("--name", default="BeldeBex")
    parser.add_argument("--game", default="Arma 3")
    parser.add_argument("--map", default="Altis")
    parser.add_argument("--players", type=int, default=12)
    parser.add_argument("--max-players", type=int, default=64)
    args = parser.parse_args()

    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", args.query_port))
    threading.Thread(target=answer_a2s, args=(sock, args), daemon=True).start()
    http.server.ThreadingHTTPServer(("127.0.0.1", args.http_port), handler(os.path.abspath(args.root))).serve_forever()


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Stand-in for every server the launcher talks to (the mod release and archive hosts, the chunk
mirrors, play-server.example, the media and game pack hosts, api.github.com and github.com).

One HTTPS server on 127.0.0.1:443; the start script maps the host names to this machine and trusts
its certificate. Every answer is computed from the files under --data (a copy of stubs/standin/):
  mods/<id>/...        one sample mod per Workshop id; its files are the archive's entries (and,
                       under mods/, the full pack's)
  media/<id>/          title.txt (key=value) with video.cmv and audio.ogg; media/version holds the
                       catalogue version
  games/<folder>/...   game pack files per console folder (nes, gameboy, ...)
  publish/LandaVel.exe the launcher build that the launcher release advertises
and --game (the stand-in game folder, for the PZ Optimization revision). Signatures use
stubs/standin-release.key; console uploads are checked with the MAC key in stubs/StandInKeys.cs and
kept under <data>/../received/.
"""
import argparse, base64, datetime, hashlib, hmac, io, json, os, re, ssl, subprocess, threading, zipfile, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
KEY = os.path.join(HERE, "standin-release.key")
MAC_KEY = bytes.fromhex(re.search(r'ConsoleMacKeyHex = "([0-9a-f]{64})"', open(os.path.join(HERE, "StandInKeys.cs")).read()).group(1))
RELEASE_BASE = "https://mirror.valtario.example/valtario/"
CHUNK = 1024
GAME_FOLDERS = {"nes": "nes", "snes": "snes", "genesis": "genesis", "gameboy": "gb", "atari2600": "atari2600"}
args = None
lock = threading.Lock()
cache = {}


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def sign(message):
    out = subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY], input=message, capture_output=True, check=True)
    return out.stdout


def envelope(payload, prefix=b""):
    return json.dumps({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(sign(prefix + payload)).decode()}).encode()


def files_under(folder):
    found = []
    for top, dirs, names in os.walk(folder):
        dirs.sort()
        for name in sorted(names):
            path = os.path.join(top, name)
            found.append((os.path.relpath(path, folder).replace(os.sep, "/"), open(path, "rb").read()))
    return found


def mod_archive(files):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for path, data in files:
            info = zipfile.ZipInfo(path, (2026, 1, 1, 0, 0, 0))
            info.compress_type = zipfile.ZIP_DEFLATED
            archive.writestr(info, data)
    return buffer.getvalue()


def release():
    """The manifest, archives and chunks of the mods under data/mods, and the signed release; rebuilt
    when a mod changes, re-signed when the last one is half a day old."""
    root = os.path.join(args.data, "mods")
    items, archives, chunks = [], {}, {}
    for mod_id in sorted(os.listdir(root)):
        files = files_under(os.path.join(root, mod_id))
        archive = mod_archive(files)
        digest = sha256(archive)
        archives[(mod_id, digest)] = archive
        joined = b"".join(data for _, data in files)
        records = []
        for start in range(0, len(joined), CHUNK):
            plain = joined[start:start + CHUNK]
            packed = zlib.compressobj(9, zlib.DEFLATED, -15)
            stored = packed.compress(plain) + packed.flush()
            deflated = len(stored) < len(plain)
            chunks[sha256(plain)] = stored if deflated else plain
            records.append([sha256(plain), len(plain), len(stored) if deflated else len(plain), 1 if deflated else 0])
        items.append({"id": mod_id, "sha256": digest, "size": len(archive),
                      "url": "https://mod-archives.example/chadtopia/items/%s/%s.zip" % (mod_id, digest),
                      "chunks": records, "files": [{"path": p, "sha256": sha256(d), "size": len(d)} for p, d in files]})
    release_id = sha256("".join(i["sha256"] for i in items).encode())
    manifest = json.dumps({"schemaVersion": 1, "release": release_id, "items": items}, indent=1).encode()
    key = sha256(manifest)
    now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
    old = cache.get("release")
    if old is None or old["key"] != key or now - old["issued"] > datetime.timedelta(hours=12):
        payload = json.dumps({"schemaVersion": 1, "release": release_id, "manifestSha256": key, "manifestSize": len(manifest),
                              "manifestUrl": RELEASE_BASE + "manifests/" + key + ".json",
                              "issuedUtc": now.strftime("%Y-%m-%dT%H:%M:%SZ"),
                              "expiresUtc": (now + datetime.timedelta(hours=24)).strftime("%Y-%m-%dT%H:%M:%SZ")}).encode()
        old = cache["release"] = {"key": key, "issued": now, "envelope": envelope(payload)}
    return old["envelope"], manifest, archives, chunks


def launcher():
    exe = os.path.join(args.data, "publish", "LandaVel.exe")
    data = open(exe, "rb").read()
    asset = {"sha256": sha256(data), "size": len(data)}
    payload = json.dumps({"schema": 1, "version": int(os.path.getmtime(exe)), "features": ["play-update"],
                          "platforms": {"windows-x86_64": dict(asset, url="https://play-server.example/launcher"),
                                        "linux-x86_64": dict(asset, url="https://valtario.example/downloads/LandaVel-Linux")}}).encode()
    return envelope(payload, b"Valtario launcher release v1\n"), data


def media():
    root = os.path.join(args.data, "media")
    entries, content = [], {}
    for title_id in sorted(d for d in os.listdir(root) if os.path.isdir(os.path.join(root, d))):
        folder = os.path.join(root, title_id)
        meta = dict(line.split("=", 1) for line in open(os.path.join(folder, "title.txt")).read().splitlines() if "=" in line)
        files = [(name, open(os.path.join(folder, name), "rb").read()) for name in ("video.cmv", "audio.ogg")]
        revision = sha256("".join(sha256(d) for _, d in files).encode())
        for name, data in files:
            content["%s/%s/%s" % (title_id, revision, name)] = data
        entries.append({"id": title_id, "revision": revision, "title": meta["title"], "kind": meta.get("kind", "movie"),
                        "series": meta.get("series", ""), "sourceUrl": meta.get("sourceUrl", ""),
                        "season": int(meta.get("season", 0)), "episode": int(meta.get("episode", 0)),
                        "durationMs": int(meta["durationMs"]), "width": int(meta["width"]), "height": int(meta["height"]),
                        "fps": int(meta["fps"]), "lootWeight": float(meta.get("lootWeight", 1)),
                        "bytes": sum(len(d) for _, d in files),
                        "files": [{"name": n, "sha256": sha256(d), "size": len(d)} for n, d in files]})
    games = []
    games_root = os.path.join(args.data, "games")
    for folder in sorted(os.listdir(games_root)):
        system = GAME_FOLDERS[folder]
        games.append({"system": system, "files": [
            {"name": n, "sha1": hashlib.sha1(d).hexdigest(), "size": len(d), "url": "https://gamepack-host.example/games/%s/%s" % (folder, n)}
            for n, d in files_under(os.path.join(games_root, folder))]})
    version = int(open(os.path.join(root, "version")).read().strip())
    payload = json.dumps({"schema": 1, "version": version, "entries": entries, "games": games}).encode()
    return envelope(payload, b"Zedhaven media catalogue v1\n"), content


def game_revision():
    with zipfile.ZipFile(os.path.join(args.game, "projectzomboid.jar")) as jar:
        return re.search(rb"\b[0-9a-f]{10}\b", jar.read("zombie/GitVersion.class")).group(0).decode()


def pzopt():
    revision = game_revision()
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("pzopt/build-info.properties", "revision=%s\nrelease=standin\n" % revision)
        for path, data in files_under(os.path.join(args.data, "pzopt")):
            archive.writestr("pzopt/" + path, data)
    return revision, buffer.getvalue()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *values):
        print("%s %s" % (self.headers.get("Host", "-"), fmt % values), flush=True)

    def send(self, code, body=b"", headers=None, head=False):
        self.send_response(code)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if not head:
            self.wfile.write(body)

    def ranged(self, data, head=False, etag=None):
        """The whole body, or the tail a "Range: bytes=N-" asks for, as 206."""
        headers = {"Accept-Ranges": "bytes", "Content-Type": "application/octet-stream"}
        if etag:
            headers["ETag"] = etag
            if self.headers.get("If-Match") not in (None, etag):
                return self.send(412, b"", headers, head)
        wanted = re.match(r"bytes=(\d+)-(\d*)$", self.headers.get("Range", ""))
        if not wanted:
            return self.send(200, data, headers, head)
        start = int(wanted.group(1))
        end = int(wanted.group(2)) if wanted.group(2) else len(data) - 1
        if start >= len(data):
            headers["Content-Range"] = "bytes */%d" % len(data)
            return self.send(416, b"", headers, head)
        end = min(end, len(data) - 1)
        headers["Content-Range"] = "bytes %d-%d/%d" % (start, end, len(data))
        return self.send(206, data[start:end + 1], headers, head)

    def do_HEAD(self):
        self.do_GET(head=True)

    def do_GET(self, head=False):
        path = self.path.split("?")[0]
        try:
            with lock:
                if re.match(r"^/valtario/release\.json$", path):
                    return self.send(200, release()[0], {"Content-Type": "application/json"}, head)
                m = re.match(r"^/valtario/manifests/([0-9a-f]{64})\.json$", path)
                if m:
                    manifest = release()[1]
                    return self.send(200, manifest, {"Content-Type": "application/json"}, head) if sha256(manifest) == m.group(1) else self.send(404)
                m = re.match(r"^/chadtopia/items/(\d+)/([0-9a-f]{64})\.zip$", path)
                if m:
                    archive = release()[2].get((m.group(1), m.group(2)))
                    return self.ranged(archive, head, '"%s"' % m.group(2)) if archive else self.send(404)
                if path == "/zomchad-mods.zip":
                    files = files_under(os.path.join(args.data, "mods"))
                    full = mod_archive([("mods/" + p.split("/", 1)[1], d) for p, d in files])
                    return self.ranged(full, head, '"%s"' % sha256(full))
                m = re.match(r"^/modpack/chunks/([0-9a-f]{64})$", path)
                if m:
                    chunk = release()[3].get(m.group(1))
                    return self.send(200, chunk, {}, head) if chunk is not None else self.send(404)
                if path == "/downloads/launcher-release.json":
                    return self.send(200, launcher()[0], {"Content-Type": "application/json"}, head)
                if path == "/launcher":
                    return self.send(200, launcher()[1], {"Content-Type": "application/octet-stream"}, head)
                if path == "/media/catalog.json":
                    return self.send(200, media()[0], {"Content-Type": "application/json"}, head)
                m = re.match(r"^/media/content/(.+)$", path)
                if m:
                    data = media()[1].get(m.group(1))
                    return self.ranged(data, head) if data is not None else self.send(404)
                m = re.match(r"^/games/([a-z0-9]+)/([a-z0-9._-]+)$", path)
                if m:
                    file = os.path.join(args.data, "games", m.group(1), m.group(2))
                    return self.ranged(open(file, "rb").read(), head) if os.path.isfile(file) else self.send(404)
                if path == "/repos/xD3I/PZ_Optimization/releases":
                    revision, archive = pzopt()
                    name = "pzopt-%s-classes.zip" % revision
                    listing = [{"draft": False, "prerelease": False, "published_at": "2026-11-01T00:00:00Z",
                                "assets": [{"name": name, "digest": "sha256:" + sha256(archive),
                                            "browser_download_url": "https://github.com/xD3I/PZ_Optimization/releases/download/standin/" + name}]}]
                    return self.send(200, json.dumps(listing).encode(), {"Content-Type": "application/json"}, head)
                m = re.match(r"^/xD3I/PZ_Optimization/releases/download/standin/pzopt-([0-9a-f]{10})-classes\.zip$", path)
                if m:
                    revision, archive = pzopt()
                    return self.send(200, archive, {"Content-Type": "application/zip"}, head) if m.group(1) == revision else self.send(404)
            self.send(404)
        except (OSError, ValueError, KeyError) as error:
            self.send(500, str(error).encode())

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if self.path != "/console-record":
            return self.send(404)
        client, digest = self.headers.get("X-Valtario-Client", ""), self.headers.get("X-Valtario-Sha256", "")
        signed = "%s\n%s\n%s\n%d" % (client, digest, self.headers.get("X-Valtario-Original-Size", ""), len(body))
        mac = hmac.new(MAC_KEY, signed.encode(), hashlib.sha256).hexdigest()
        if digest != sha256(body) or not hmac.compare_digest(mac, self.headers.get("X-Valtario-Mac", "")):
            return self.send(403, b"bad mac")
        folder = os.path.join(os.path.dirname(args.data), "received")
        os.makedirs(folder, exist_ok=True)
        name = datetime.datetime.now().strftime("%Y%m%d-%H%M%S-%f")
        open(os.path.join(folder, name + ".txt"), "wb").write(body)
        json.dump({k: v for k, v in self.headers.items() if k.lower().startswith("x-valtario")},
                  open(os.path.join(folder, name + ".headers.json"), "w"), indent=1)
        self.send(204)


def main():
    global args
    parser = argparse.ArgumentParser()
    parser.add_argument("--data", required=True)
    parser.add_argument("--game", required=True)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

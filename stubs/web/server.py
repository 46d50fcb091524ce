#!/usr/bin/env python3
"""Stand-in for the Steam workshop pages (steamcommunity.com), the Steam Web API
(api.steampowered.com) and the manager's update site (https://localhost), all on 127.0.0.1:443.
Run ./setup once (as root), then: python3 stubs/web/server.py --exe PalworldHost.exe [--build 121]

- GET /workshop/browse/?appid=1623730&searchtext=Q&p=N: the items of stubs/workshop whose name holds
  Q, two a page, in the markup the manager reads; none gives the "No items matching" page.
- POST /ISteamRemoteStorage/GetPublishedFileDetails/v1/: details of a held item; other IDs get result 9.
- GET /api.php?app=palworld-host&channel=C: a manifest for build N of the --exe given, in the signed
  envelope the manager checks. The key is this stand-in's own, made on first start in state/; its
  public half is written there as RSAKeyValue XML (update-public.xml) for the manager's settings.
- GET /packages/palworld-host-N.zip: the package, holding PalworldHost.exe and update-manifest.json.
"""
import argparse
import base64
import hashlib
import html
import io
import json
import os
import re
import ssl
import subprocess
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.realpath(__file__))
STATE = os.path.join(HERE, "state")
WORKSHOP = os.path.join(os.path.dirname(HERE), "workshop")
PAGE = 2
ITEM = """<div class="workshopItem">
<a href="https://steamcommunity.com/sharedfiles/filedetails/?id={id}&searchtext={q}" class="ugc WorkshopItemPreviewHolder" data-publishedfileid="{id}"><img class="workshopItemPreviewImage" src="/preview/{id}.png" alt="{title}"></a>
<div id="WorkshopItem_FileID_{id}" class="workshopItemTitle WorkshopItemTitle">{title}</div>
<div class="workshopItemDescription WorkshopItemDescription">{description}</div>
<div class="workshopItemAuthorName WorkshopItemAuthorName"><a href="https://steamcommunity.com/id/{author_id}/myworkshopfiles/?appid=1623730">{author}</a></div>
</div>
"""


def items():
    for item in sorted(os.listdir(WORKSHOP)):
        with open(os.path.join(WORKSHOP, item, "Info.json"), encoding="utf-8-sig") as f:
            info = json.load(f)
        server = any(rule.get("IsServer") for rule in info.get("InstallRule", []))
        yield {"id": item, "title": info["ModName"], "author": info.get("Author", ""),
               "author_id": re.sub(r"\W", "", info.get("Author", "")).lower(),
               "description": f"{info['ModName']} {info.get('Version', '')}：" + ("服务端模组。" if server else "仅客户端模组。")}


def browse(query):
    text = query.get("searchtext", [""])[0]
    page = max(1, int(query.get("p", ["1"])[0] or "1"))
    found = [i for i in items() if text.lower() in i["title"].lower()]
    shown = found[(page - 1) * PAGE:page * PAGE]
    if not shown:
        body = "<div class=\"workshopBrowseItems\">No items matching your search criteria were found.</div>"
    else:
        body = "<div class=\"workshopItemsCtn\">" + "".join(
            ITEM.format(q=html.escape(text), **{k: html.escape(v) for k, v in i.items()}) for i in shown) + "</div>"
    return f"<!DOCTYPE html><html><body><h1>Palworld Workshop</h1>{body}</body></html>"


def details(form):
    wanted = form.get("publishedfileids[0]", [""])[0]
    for i in items():
        if i["id"] == wanted:
            return {"response": {"result": 1, "resultcount": 1, "publishedfiledetails": [
                {"publishedfileid": wanted, "result": 1, "consumer_app_id": 1623730, "creator_app_id": 1623730,
                 "title": i["title"], "description": i["description"], "banned": 0}]}}
    return {"response": {"result": 1, "resultcount": 1, "publishedfiledetails": [{"publishedfileid": wanted, "result": 9}]}}


def openssl(*args, data=None):
    return subprocess.run(["openssl", *args], input=data, capture_output=True, check=True).stdout


def signing_key():
    key = os.path.join(STATE, "update-key.pem")
    if not os.path.exists(key):
        openssl("genrsa", "-out", key, "2048")
        modulus = bytes.fromhex(openssl("rsa", "-in", key, "-noout", "-modulus").decode().strip().split("=", 1)[1])
        with open(os.path.join(STATE, "update-public.xml"), "w") as f:
            f.write(f"<RSAKeyValue><Modulus>{base64.b64encode(modulus).decode()}</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>")
    return key


def release(exe, build):
    new = open(exe, "rb").read()
    url = f"https://localhost/packages/palworld-host-{build}.zip"
    manifest = {"schema": 1, "build": build, "app_id": "palworld-host", "version": f"1.2.{build}", "channel": "",
                "notes": f"构建 {build} 的更新。", "download_url": url,
                "files": [{"path": "PalworldHost.exe", "sha256": hashlib.sha256(new).hexdigest(), "size": len(new)}]}
    package = io.BytesIO()
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("PalworldHost.exe", new)
        z.writestr("update-manifest.json", json.dumps(manifest))
    return manifest, package.getvalue()


class Site(BaseHTTPRequestHandler):
    def send(self, code, body, kind):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/workshop/browse/" and query.get("appid") == ["1623730"]:
            return self.send(200, browse(query), "text/html; charset=utf-8")
        if url.path == "/api.php" and query.get("app") == ["palworld-host"]:
            payload = json.dumps(dict(self.server.manifest, channel=query.get("channel", ["stable"])[0])).encode()
            signature = openssl("dgst", "-sha256", "-sign", self.server.key, data=payload)
            envelope = {"algorithm": "RSA-SHA256", "payload": base64.b64encode(payload).decode(),
                        "signature": base64.b64encode(signature).decode()}
            return self.send(200, json.dumps(envelope), "application/json")
        if url.path == urlsplit(self.server.manifest["download_url"]).path:
            return self.send(200, self.server.package, "application/zip")
        return self.send(404, "Not Found", "text/plain")

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode())
        if urlsplit(self.path).path == "/ISteamRemoteStorage/GetPublishedFileDetails/v1/":
            return self.send(200, json.dumps(details(form)), "application/json")
        return self.send(404, "Not Found", "text/plain")

    def log_message(self, *unused):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--exe", required=True, help="the PalworldHost.exe the update package holds")
    parser.add_argument("--build", type=int, default=121)
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Site)
    server.key = signing_key()
    server.manifest, server.package = release(args.exe, args.build)
    server.manifest["size"] = len(server.package)
    server.manifest["sha256"] = hashlib.sha256(server.package).hexdigest()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "server.crt"), os.path.join(STATE, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"serving on https://127.0.0.1:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

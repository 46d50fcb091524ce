#!/usr/bin/env python3
"""Stand-in logic for the Palworld dedicated server, run by the PalServer.exe stand-in as
`palserver.py SERVER_FOLDER ARGS...`. It is no game. It binds UDP on -port and, while
RESTAPIEnabled=True in Pal/Saved/Config/WindowsServer/PalWorldSettings.ini (else in
DefaultPalWorldSettings.ini), answers the manager's REST calls on 127.0.0.1:RESTAPIPort with Basic
auth admin:AdminPassword: GET players, POST save (writes the world under Pal/Saved/SaveGames/0),
POST shutdown {"waittime":N,"message":...} (exits N seconds later). It logs to Pal/Saved/Logs/Pal.log.
"""
import base64
import json
import os
import re
import socket
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

root, args = sys.argv[1], sys.argv[2:]
saved = os.path.join(root, "Pal", "Saved")


def log(line):
    os.makedirs(os.path.join(saved, "Logs"), exist_ok=True)
    with open(os.path.join(saved, "Logs", "Pal.log"), "a", encoding="utf-8") as f:
        f.write(time.strftime("[%Y.%m.%d-%H.%M.%S] ") + line + "\n")


def settings():
    path = os.path.join(saved, "Config", "WindowsServer", "PalWorldSettings.ini")
    if not os.path.exists(path):
        path = os.path.join(root, "DefaultPalWorldSettings.ini")
    text = open(path, encoding="utf-8-sig").read().split("OptionSettings=(", 1)[1]
    return {k: re.sub(r'\\(.)', r'\1', v[1:-1]) if v.startswith('"') else v
            for k, v in re.findall(r'(\w+)=("(?:[^"\\]|\\.)*"|[^,()]*)', text)}


def save():
    world = os.path.join(saved, "SaveGames", "0", "0123456789ABCDEF")
    os.makedirs(world, exist_ok=True)
    with open(os.path.join(world, "Level.sav"), "w") as f:
        f.write(time.strftime("saved %Y-%m-%d %H:%M:%S\n"))
    log("World saved")


def stop():
    log("Server shut down")
    os._exit(0)


class Api(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def call(self, method):
        if self.headers.get("Authorization") != token:
            return self.reply(401, {"error": "Unauthorized"})
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if (method, self.path) == ("GET", "/v1/api/players"):
            return self.reply(200, {"players": []})
        if (method, self.path) == ("POST", "/v1/api/save"):
            save()
            return self.reply(200, {})
        if (method, self.path) == ("POST", "/v1/api/shutdown"):
            wait = int(body.get("waittime", 0))
            log(f"Shutdown in {wait} s: {body.get('message', '')}")
            self.reply(200, {})
            threading.Timer(wait, stop).start()
            return None
        return self.reply(404, {"error": "Not Found"})

    def do_GET(self):
        self.call("GET")

    def do_POST(self):
        self.call("POST")

    def log_message(self, *unused):
        pass


options = dict(a[1:].split("=", 1) for a in args if a.startswith("-") and "=" in a)
udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
udp.bind(("0.0.0.0", int(options.get("port", "8211"))))
log("Started with arguments: " + " ".join(args))
config = settings()
if config.get("RESTAPIEnabled", "").lower() == "true":
    token = "Basic " + base64.b64encode(("admin:" + config.get("AdminPassword", "")).encode()).decode()
    api = ThreadingHTTPServer(("127.0.0.1", int(config.get("RESTAPIPort", "8212"))), Api)
    threading.Thread(target=api.serve_forever, daemon=True).start()
    log("REST API listening on 127.0.0.1:" + config.get("RESTAPIPort", "8212"))
log("Listening on UDP " + options.get("port", "8211"))
while True:
    udp.recvfrom(2048)

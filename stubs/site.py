#!/usr/bin/env python3
"""Stand-in for the game's site, which this project doesn't have: accounts and sessions, friends, the room
catalogue that starts one dedicated server (ChaosArenaServer.exe) per room, the WebSocket gateway that
bridges players to the rooms' servers, and the update site. A plain stand-in, not a rebuild of the site:
everything lives in memory and ends with the process. Python 3's standard library only.

    python3 stubs/site.py --listen ADDR:PORT --server-exe PATH/ChaosArenaServer.exe
                          [--update-file PATH --update-version X.Y.Z]
"""
import argparse, base64, concurrent.futures, ctypes, hashlib, json, os, re, secrets, signal, socket, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
LOCK = threading.RLock()
USERS = {}      # login -> {"password": str, "friends": set of logins}
TOKENS = {}     # token -> login
SEEN = {}       # login -> time of the last request
ROOMS = {}      # id -> Room
ARGS = None
UPDATE = None   # {"version", "path", "sha256"}
# one long-lived thread starts the rooms' servers: a child's death signal follows the thread that started it
SPAWNER = concurrent.futures.ThreadPoolExecutor(1)


class Fail(Exception):
    def __init__(self, status, text):
        super().__init__(text)
        self.status, self.text = status, text


class Room:
    def __init__(self, owner, name, mode, private, password, camera, port, proc):
        self.id = secrets.token_hex(4)
        self.owner, self.name, self.mode, self.private = owner, name, mode, private
        self.password, self.camera, self.port, self.proc = password, camera, port, proc
        self.invited, self.players = set(), []
        self.ready = threading.Event()

    def watch(self):
        """Counts the "+ name" and "- name" lines the room's server prints; the room ends with it."""
        for raw in self.proc.stdout:
            line = raw.decode("utf-8", "replace").rstrip()
            if "Ctrl+C" in line:
                self.ready.set()
            m = re.match(r"^\S+\s+([+-]) (.+) \(", line)
            if m:
                with LOCK:
                    if m.group(1) == "+":
                        self.players.append(m.group(2))
                    elif m.group(2) in self.players:
                        self.players.remove(m.group(2))
        self.proc.wait()
        self.ready.set()
        with LOCK:
            ROOMS.pop(self.id, None)


def online(login):
    with LOCK:
        return time.time() - SEEN.get(login, 0) < 60 or any(login in r.players for r in ROOMS.values())


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def die_with_parent():
    # the rooms' servers end with the stand-in, even when it is killed outright
    ctypes.CDLL(None).prctl(1, signal.SIGTERM)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("site: " + (fmt % args) + "\n")

    def reply(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            data = json.loads(self.rfile.read(n) or b"{}")
        except ValueError:
            raise Fail(400, "неверный запрос")
        if not isinstance(data, dict):
            raise Fail(400, "неверный запрос")
        return data

    def caller(self, required=True):
        auth = self.headers.get("Authorization") or ""
        token = auth[7:].strip() if auth.startswith("Bearer ") else ""
        with LOCK:
            login = TOKENS.get(token)
            if login:
                SEEN[login] = time.time()
        if login is None and required:
            raise Fail(401, "нужен вход: сессия не найдена")
        return login

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlparse(self.path)
        parts = [p for p in url.path.split("/") if p]
        try:
            if method == "GET" and parts[:1] == ["ws"] and len(parts) <= 2:
                return self.gateway(int(parts[1]) if len(parts) == 2 else 7777)
            if method == "GET" and parts[:1] == ["files"] and UPDATE and parts[1:] == [os.path.basename(UPDATE["path"])]:
                return self.send_file(UPDATE["path"])
            key = method + " " + re.sub(r"^/api/rooms/[^/]+/", "/api/rooms/*/", url.path)
            handler = ROUTES.get(key)
            if handler is None:
                raise Fail(404, "нет такой страницы")
            self.reply(200, handler(self, parts, parse_qs(url.query)))
        except Fail as f:
            self.reply(f.status, {"error": f.text})

    # ---- accounts

    def register(self, parts, q):
        b = self.body()
        login, password = str(b.get("login", "")), str(b.get("password", ""))
        if not re.fullmatch(r"\w{3,16}", login):
            raise Fail(400, "логин: 3–16 символов, буквы, цифры или _")
        if len(password) < 4:
            raise Fail(400, "пароль от 4 символов")
        with LOCK:
            if login in USERS:
                raise Fail(409, "логин уже занят")
            USERS[login] = {"password": password, "friends": set()}
        return self.new_token(login)

    def login(self, parts, q):
        b = self.body()
        login, password = str(b.get("login", "")), str(b.get("password", ""))
        with LOCK:
            user = USERS.get(login)
            if user is None or user["password"] != password:
                raise Fail(401, "неверный логин или пароль")
        return self.new_token(login)

    def new_token(self, login):
        token = secrets.token_hex(16)
        with LOCK:
            TOKENS[token] = login
            SEEN[login] = time.time()
        return {"token": token}

    def me(self, parts, q):
        login = self.caller()
        with LOCK:
            friends = sorted(USERS[login]["friends"])
        return {"login": login, "online": True, "friends": [{"login": f, "online": online(f)} for f in friends]}

    def search(self, parts, q):
        login = self.caller()
        text = (q.get("q") or [""])[0].lower()
        with LOCK:
            found = sorted(u for u in USERS if text in u.lower() and u != login)
        return {"users": [{"login": u, "online": online(u)} for u in found]}

    def other_user(self, login):
        other = str(self.body().get("login", ""))
        with LOCK:
            if other not in USERS:
                raise Fail(404, "нет такого игрока")
        if other == login:
            raise Fail(400, "это ты сам")
        return other

    def friend_add(self, parts, q):
        login = self.caller()
        other = self.other_user(login)
        with LOCK:
            USERS[login]["friends"].add(other)
        return {"ok": True}

    def friend_remove(self, parts, q):
        login = self.caller()
        other = self.other_user(login)
        with LOCK:
            if other not in USERS[login]["friends"]:
                raise Fail(400, "его нет в друзьях")
            USERS[login]["friends"].discard(other)
        return {"ok": True}

    # ---- rooms

    def rooms(self, parts, q):
        login = self.caller(required=False)
        out = []
        with LOCK:
            for r in ROOMS.values():
                friend = login is not None and login in USERS[r.owner]["friends"]
                if r.private and login != r.owner and not friend and login not in r.invited:
                    continue
                out.append({"id": r.id, "name": r.name, "mode": r.mode, "port": r.port, "players": len(r.players),
                            "private": r.private, "password": bool(r.password), "invited": login in r.invited,
                            "owner": r.owner, "camera": r.camera, "mine": login == r.owner})
        return {"rooms": out}

    def create(self, parts, q):
        login = self.caller()
        b = self.body()
        mode = "br" if b.get("mode") == "br" else "chaos"
        camera = "tps" if b.get("camera") == "tps" else "normal"
        private = b.get("private") is True
        bots = max(0, min(10, int(b.get("bots") or 0)))
        name = str(b.get("name") or "Комната")[:40]
        port = free_port()
        arg = {("chaos", "normal"): "chaos", ("br", "normal"): "br", ("chaos", "tps"): "tps", ("br", "tps"): "tps-br"}[mode, camera]
        env = dict(os.environ, CHAOS_ROOM_NAME=name, CHAOS_SERVER_API="http://%s:%d" % ARGS.listen)
        env["CHAOS_LOBBY" if private else "CHAOS_AUTO"] = "1"
        proc = SPAWNER.submit(subprocess.Popen, ["mono", ARGS.server_exe, str(port), str(bots), arg], env=env,
                              stdin=subprocess.PIPE, stdout=subprocess.PIPE, stderr=subprocess.STDOUT,
                              preexec_fn=die_with_parent).result()
        room = Room(login, name, mode, private, str(b.get("password") or ""), camera, port, proc)
        with LOCK:
            ROOMS[room.id] = room
        threading.Thread(target=room.watch, daemon=True).start()
        room.ready.wait(20)
        if proc.poll() is not None:
            raise Fail(500, "сервер комнаты не запустился")
        return {"id": room.id, "port": port}

    def room(self, rid):
        with LOCK:
            r = ROOMS.get(rid)
        if r is None:
            raise Fail(404, "комнаты больше нет")
        return r

    def join(self, parts, q):
        login = self.caller()
        r = self.room(parts[2])
        password = str(self.body().get("password") or "")
        if r.private and login != r.owner and login not in r.invited and password != r.password:
            raise Fail(403, "неверный пароль")
        return {"port": r.port}

    def invite(self, parts, q):
        login = self.caller()
        r = self.room(parts[2])
        if login != r.owner:
            raise Fail(403, "звать может только хозяин комнаты")
        other = self.other_user(login)
        with LOCK:
            r.invited.add(other)
        return {"ok": True}

    # ---- the update site

    def version(self, parts, q):
        if UPDATE is None:
            raise Fail(404, "обновлений нет")
        host = self.headers.get("Host") or "%s:%d" % ARGS.listen
        return {"version": UPDATE["version"], "notes": "новая версия с сайта-заглушки",
                "exe": "http://%s/files/%s" % (host, os.path.basename(UPDATE["path"])), "sha256": UPDATE["sha256"]}

    def send_file(self, path):
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    # ---- the WebSocket gateway: frames from the player, a byte stream to the room's server

    def gateway(self, port):
        key = self.headers.get("Sec-WebSocket-Key")
        if (self.headers.get("Upgrade") or "").lower() != "websocket" or not key:
            raise Fail(400, "нужен WebSocket")
        try:
            up = socket.create_connection(("127.0.0.1", port), timeout=5)
        except OSError:
            raise Fail(502, "сервер комнаты не отвечает")
        up.settimeout(None)
        accept = base64.b64encode(hashlib.sha1((key + WS_GUID).encode()).digest()).decode()
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept)
        self.end_headers()
        self.wfile.flush()
        client = self.connection
        client.settimeout(None)

        def downstream():
            try:
                while True:
                    data = up.recv(65536)
                    if not data:
                        break
                    client.sendall(ws_frame(2, data))
            except OSError:
                pass
            close_both(client, up)

        threading.Thread(target=downstream, daemon=True).start()
        try:
            while True:
                op, payload = read_frame(self.rfile)
                if op is None or op == 8:
                    break
                if op == 9:
                    client.sendall(ws_frame(10, payload))
                elif op in (0, 1, 2):
                    up.sendall(payload)
        except OSError:
            pass
        close_both(client, up)
        self.close_connection = True


def ws_frame(op, data):
    n = len(data)
    head = bytes([0x80 | op])
    if n < 126:
        head += bytes([n])
    elif n < 65536:
        head += bytes([126]) + n.to_bytes(2, "big")
    else:
        head += bytes([127]) + n.to_bytes(8, "big")
    return head + data


def read_exact(f, n):
    data = f.read(n)
    return data if len(data) == n else None


def read_frame(f):
    head = read_exact(f, 2)
    if head is None:
        return None, b""
    n = head[1] & 0x7F
    if n >= 126:
        ext = read_exact(f, 2 if n == 126 else 8)
        if ext is None:
            return None, b""
        n = int.from_bytes(ext, "big")
    mask = read_exact(f, 4) if head[1] & 0x80 else b"\0\0\0\0"
    payload = read_exact(f, n)
    if mask is None or payload is None:
        return None, b""
    return head[0] & 0x0F, bytes(b ^ mask[i & 3] for i, b in enumerate(payload))


def close_both(*socks):
    for s in socks:
        try:
            s.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        s.close()


ROUTES = {
    "POST /api/auth/register": Handler.register,
    "POST /api/auth/login": Handler.login,
    "GET /api/me": Handler.me,
    "GET /api/users/search": Handler.search,
    "POST /api/friends/add": Handler.friend_add,
    "POST /api/friends/remove": Handler.friend_remove,
    "GET /api/rooms": Handler.rooms,
    "POST /api/rooms": Handler.create,
    "POST /api/rooms/*/join": Handler.join,
    "POST /api/rooms/*/invite": Handler.invite,
    "GET /api/version": Handler.version,
}


def main():
    global ARGS, UPDATE
    p = argparse.ArgumentParser(description="stand-in for the game's site")
    p.add_argument("--listen", required=True, help="ADDR:PORT")
    p.add_argument("--server-exe", required=True, help="path of ChaosArenaServer.exe")
    p.add_argument("--update-file")
    p.add_argument("--update-version")
    ARGS = p.parse_args()
    host, _, port = ARGS.listen.rpartition(":")
    ARGS.listen = (host, int(port))
    if ARGS.update_file:
        with open(ARGS.update_file, "rb") as f:
            digest = hashlib.sha256(f.read()).hexdigest()
        UPDATE = {"version": ARGS.update_version or "0.0.0", "path": ARGS.update_file, "sha256": digest}
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    server = ThreadingHTTPServer(ARGS.listen, Handler)
    server.daemon_threads = True
    print("site stand-in on http://%s:%d" % ARGS.listen, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        for r in list(ROOMS.values()):
            r.proc.terminate()


if __name__ == "__main__":
    main()

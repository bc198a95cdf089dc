#!/usr/bin/env python3
"""
Stand-in for the launcher's outside services, which these machines cannot reach: the game's
version manifest, version files, libraries and assets (launchermeta.mojang.com,
resources.download.minecraft.net), Fabric meta and maven (meta.fabricmc.net), Modrinth
(api.modrinth.com), Adoptium (api.adoptium.net) and Microsoft/Xbox/game sign-in
(login.microsoftonline.com, user.auth.xboxlive.com, xsts.auth.xboxlive.com,
api.minecraftservices.com). One HTTPS server on 127.0.0.1:443 answers for all those names,
dispatching on the Host header; with-stubs.sh maps the names to this machine and makes the
certificate trusted. All data are made up at start, with checksums computed from the bytes
served. The account never owns a game licence: entitlements always come back empty.

Usage: services.py CERT KEY JAVAW_EXE
"""
import hashlib, io, json, secrets, ssl, sys, threading, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

MOJANG = "https://launchermeta.mojang.com"
FABRIC = "https://meta.fabricmc.net"
MODRINTH = "https://api.modrinth.com"
# Client IDs of Microsoft apps that the sign-in stand-in knows; any other GUID is refused.
KNOWN_CLIENT_IDS = {"4a1f5c2e-7b3d-4e8f-9a60-1c2d3e4f5a6b"}


def zipped(files):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        for name, data in files.items():
            archive.writestr(name, data)
    return buffer.getvalue()


def sha1(data):
    return hashlib.sha1(data).hexdigest()


class Catalogue:
    """Every file served by path, and the JSON answers built over them."""

    def __init__(self, javaw):
        self.files = {}  # (host, path) -> bytes
        self.manifest = {"latest": {}, "versions": []}
        for vid, vtype in (("1.21.1", "release"), ("24w14a", "snapshot"), ("1.20.6", "release")):
            self.add_version(vid, vtype)
        self.manifest["latest"] = {"release": "1.21.1", "snapshot": "24w14a"}
        self.loader = "0.16.5"
        self.mods = []
        for slug, title, downloads, deps, versions in (
                ("core-lib", "Core Lib", 910000, [], ["1.21.1", "1.20.6"]),
                ("quick-map", "Quick Map", 1240000, ["core-lib"], ["1.21.1", "1.20.6"]),
                ("bright-nights", "Bright Nights", 15400, [], ["1.21.1"]),
                ("broken-hash", "Broken Hash", 999, [], ["1.21.1"])):
            self.add_mod(slug, title, downloads, deps, versions)
        jre = zipped({"jdk-21-jre/": b"", "jdk-21-jre/bin/javaw.exe": javaw, "jdk-21-jre/release": b"JAVA_VERSION=\"21\"\n"})
        self.files[("api.adoptium.net", "/files/jre21-windows-x64.zip")] = jre
        self.jre_sha256 = hashlib.sha256(jre).hexdigest()

    def serve(self, host, path, data):
        self.files[(host, path)] = data
        return {"url": "https://" + host + path, "sha1": sha1(data), "size": len(data)}

    def library(self, name, data, host="launchermeta.mojang.com"):
        group, artifact, version = name.split(":")[:3]
        path = "/".join(group.split(".") + [artifact, version, artifact + "-" + version + ".jar"])
        info = self.serve(host, "/libraries/" + path, data)
        info["path"] = path
        return info

    def add_version(self, vid, vtype):
        objects = {}
        for name in ("minecraft/lang/en_us.json", "minecraft/sounds.json", "icons/icon_16x16.png"):
            data = (vid + ":" + name).encode()
            digest = sha1(data)
            self.files[("resources.download.minecraft.net", "/" + digest[:2] + "/" + digest)] = data
            objects[name] = {"hash": digest, "size": len(data)}
        index = json.dumps({"objects": objects}).encode()
        index_info = self.serve("launchermeta.mojang.com", "/v1/assets/" + vid + ".json", index)
        index_info.update({"id": vid, "totalSize": sum(o["size"] for o in objects.values())})
        natives = zipped({"META-INF/MANIFEST.MF": b"Manifest-Version: 1.0\n", "glfw.dll": b"native " + vid.encode()})
        native_info = self.library("org.lwjgl:lwjgl-glfw:3.3.3", natives)
        native_info["path"] = native_info["path"].replace(".jar", "-natives-windows.jar")
        self.files[("launchermeta.mojang.com", "/libraries/" + native_info["path"])] = natives
        native_info["url"] = "https://launchermeta.mojang.com/libraries/" + native_info["path"]
        document = {
            "id": vid, "type": vtype, "mainClass": "net.minecraft.client.main.Main",
            "assetIndex": index_info, "assets": vid,
            "downloads": {"client": self.serve("launchermeta.mojang.com", "/v1/client/" + vid + ".jar",
                                               zipped({"net/minecraft/client/main/Main.class": vid.encode()}))},
            "libraries": [
                {"name": "com.mojang:brigadier:1.2.9",
                 "downloads": {"artifact": self.library("com.mojang:brigadier:1.2.9", zipped({"brigadier.txt": b"1.2.9"}))}},
                {"name": "org.lwjgl:lwjgl-glfw:3.3.3",
                 "downloads": {"artifact": self.library("org.lwjgl:lwjgl-glfw:3.3.3", zipped({"glfw.txt": b"3.3.3"})),
                               "classifiers": {"natives-windows": native_info}},
                 "natives": {"windows": "natives-windows"}, "extract": {"exclude": ["META-INF/"]}},
                {"name": "com.apple:only-osx:1.0", "rules": [{"action": "allow", "os": {"name": "osx"}}],
                 "downloads": {"artifact": self.library("com.apple:only-osx:1.0", b"osx")}},
            ],
            "arguments": {
                "game": ["--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                         "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
                         "--accessToken", "${auth_access_token}", "--userType", "${user_type}",
                         {"rules": [{"action": "allow", "features": {"is_demo_user": True}}], "value": "--demo"}],
                "jvm": [{"rules": [{"action": "allow", "os": {"name": "windows"}}], "value": "-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump"},
                        "-Djava.library.path=${natives_directory}", "-cp", "${classpath}"],
            },
        }
        info = self.serve("launchermeta.mojang.com", "/v1/packages/" + vid + ".json", json.dumps(document).encode())
        self.manifest["versions"].append({"id": vid, "type": vtype, "url": info["url"], "sha1": info["sha1"]})

    def fabric_profile(self, mc, loader):
        libraries = []
        for name in ("net.fabricmc:fabric-loader:" + loader, "net.fabricmc:intermediary:" + mc, "org.ow2.asm:asm:9.6"):
            self.library(name, zipped({name.replace(":", "/") + ".txt": name.encode()}), "meta.fabricmc.net")
            libraries.append({"name": name, "url": FABRIC + "/libraries/"})
        return {"id": "fabric-loader-" + loader + "-" + mc, "inheritsFrom": mc, "type": "release",
                "mainClass": "net.fabricmc.loader.impl.launch.knot.KnotClient",
                "arguments": {"game": [], "jvm": ["-DFabricMcEmu= net.minecraft.client.main.Main "]}, "libraries": libraries}

    def add_mod(self, slug, title, downloads, deps, versions):
        project_id = hashlib.md5(slug.encode()).hexdigest()[:8].upper()
        data = zipped({"fabric.mod.json": json.dumps({"schemaVersion": 1, "id": slug, "version": "1.0.0"}).encode()})
        info = self.serve("api.modrinth.com", "/files/" + slug + "-1.0.0.jar", data)
        if slug == "broken-hash":
            info["sha1"] = sha1(b"other bytes")
        self.mods.append({
            "project_id": project_id, "slug": slug, "title": title, "description": title + " for Fabric.",
            "author": "stub", "icon_url": "", "downloads": downloads, "project_type": "mod",
            "categories": ["fabric"], "versions": versions, "deps": deps,
            "version": {"id": "v" + project_id, "version_number": "1.0.0", "version_type": "release",
                        "loaders": ["fabric"], "game_versions": versions,
                        "files": [{"filename": slug + "-1.0.0.jar", "url": info["url"], "primary": True,
                                   "hashes": {"sha1": info["sha1"]}, "size": info["size"]}]}})

    def mod(self, key):
        return next((m for m in self.mods if key in (m["project_id"], m["slug"])), None)

    def search(self, query):
        facets = json.loads(query.get("facets", ["[]"])[0])
        text = query.get("query", [""])[0].lower()
        hits = []
        for mod in self.mods:
            values = {"project_type": [mod["project_type"]], "versions": mod["versions"], "categories": mod["categories"]}
            # Facets: every inner list must have at least one matching "key:value".
            if not all(any(f.split(":", 1)[1] in values.get(f.split(":", 1)[0], []) for f in group) for group in facets):
                continue
            if text and text not in (mod["title"] + " " + mod["description"]).lower():
                continue
            hits.append({k: mod[k] for k in ("project_id", "slug", "title", "description", "author", "icon_url", "downloads", "versions", "categories")})
        if query.get("index", ["relevance"])[0] == "downloads":
            hits.sort(key=lambda h: -h["downloads"])
        else:
            hits.sort(key=lambda h: (not h["title"].lower().startswith(text), -h["downloads"]))
        limit = int(query.get("limit", ["10"])[0])
        return {"hits": hits[:limit], "offset": 0, "limit": limit, "total_hits": len(hits)}

    def versions_of(self, mod, query):
        loaders = json.loads(query.get("loaders", ["[]"])[0])
        games = json.loads(query.get("game_versions", ["[]"])[0])
        version = mod["version"]
        if any(l not in version["loaders"] for l in loaders) or any(g not in version["game_versions"] for g in games):
            return []
        answer = dict(version, project_id=mod["project_id"])
        answer["dependencies"] = [{"project_id": self.mod(d)["project_id"], "dependency_type": "required"} for d in mod["deps"]]
        return [answer]


class SignIn:
    """Device-code sign-in state: codes waiting for approval, and tokens handed out."""

    def __init__(self):
        self.lock = threading.Lock()
        self.pending = {}     # device_code -> {"user_code", "approved"}
        self.refresh = set()  # refresh tokens handed out
        self.tokens = set()   # Microsoft access tokens handed out

    def pair(self):
        access, refresh = "ms-" + secrets.token_hex(12), "rt-" + secrets.token_hex(12)
        self.tokens.add(access)
        self.refresh.add(refresh)
        return {"token_type": "Bearer", "access_token": access, "refresh_token": refresh, "expires_in": 3600}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("stub: " + self.headers.get("Host", "") + " " + (fmt % args) + "\n")

    def reply(self, status, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", "0") or 0))

    def do_GET(self):
        host = self.headers.get("Host", "").split(":")[0]
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        path = url.path
        data = CATALOGUE.files.get((host, path))
        if data is not None:
            return self.reply(200, data, "application/octet-stream")
        if host == "launchermeta.mojang.com" and path == "/mc/game/version_manifest_v2.json":
            return self.reply(200, CATALOGUE.manifest)
        if host == "meta.fabricmc.net" and path.startswith("/v2/versions/loader/"):
            parts = path.split("/")[4:]
            if not any(v["id"] == parts[0] for v in CATALOGUE.manifest["versions"]):
                return self.reply(200, [])
            if len(parts) == 1:
                return self.reply(200, [{"loader": {"version": CATALOGUE.loader, "stable": True}},
                                        {"loader": {"version": "0.16.6-beta", "stable": False}}])
            if len(parts) == 4 and parts[2:] == ["profile", "json"]:
                return self.reply(200, CATALOGUE.fabric_profile(parts[0], parts[1]))
        if host == "api.modrinth.com" and path == "/v2/search":
            return self.reply(200, CATALOGUE.search(query))
        if host == "api.modrinth.com" and path.startswith("/v2/project/") and path.endswith("/version"):
            mod = CATALOGUE.mod(path.split("/")[3])
            return self.reply(200, CATALOGUE.versions_of(mod, query)) if mod else self.reply(404, {"error": "not_found"})
        if host == "api.adoptium.net" and path == "/v3/assets/latest/21/hotspot":
            return self.reply(200, [{"binary": {"os": "windows", "architecture": "x64", "image_type": "jre",
                                                "package": {"name": "jre21-windows-x64.zip", "link": "https://api.adoptium.net/files/jre21-windows-x64.zip",
                                                            "checksum": CATALOGUE.jre_sha256}},
                                     "release_name": "jdk-21+35", "version": {"major": 21}}])
        if host == "login.microsoftonline.com" and path == "/consumers/device":
            code = query.get("otc", [""])[0]
            with SIGNIN.lock:
                for state in SIGNIN.pending.values():
                    if state["user_code"] == code:
                        state["approved"] = True
                        return self.reply(200, b"<html><body>Sign-in approved. Return to the launcher.</body></html>", "text/html")
            return self.reply(404, b"<html><body>Unknown code.</body></html>", "text/html")
        if host == "api.minecraftservices.com" and path in ("/entitlements/mcstore", "/minecraft/profile"):
            if not self.headers.get("Authorization", "").startswith("Bearer mc-"):
                return self.reply(401, {"errorMessage": "Invalid token"})
            if path == "/entitlements/mcstore":
                return self.reply(200, self.entitlements())
            return self.reply(200, {"id": "5f1a2b3c4d5e6f708192a3b4c5d6e7f8", "name": "StubPlayer", "skins": [], "capes": []})
        self.reply(404, {"error": "not_found", "path": path})

    def entitlements(self):
        # The account owns no game licence.
        return {"items": [], "signature": "", "keyId": ""}

    def do_POST(self):
        host = self.headers.get("Host", "").split(":")[0]
        path = urlsplit(self.path).path
        raw = self.body()
        if host == "login.microsoftonline.com":
            form = {k: v[0] for k, v in parse_qs(raw.decode()).items()}
            if form.get("client_id", "").lower() not in KNOWN_CLIENT_IDS:
                return self.reply(400, {"error": "unauthorized_client", "error_description": "The client does not exist or is not enabled for consumers."})
            if path == "/consumers/oauth2/v2.0/devicecode":
                device, user = secrets.token_hex(16), secrets.token_hex(4).upper()
                with SIGNIN.lock:
                    SIGNIN.pending[device] = {"user_code": user, "approved": False}
                uri = "https://login.microsoftonline.com/consumers/device?otc=" + user
                return self.reply(200, {"device_code": device, "user_code": user, "verification_uri": uri, "interval": 5,
                                        "expires_in": 900, "message": "To sign in, open " + uri + " and enter the code " + user + "."})
            if path == "/consumers/oauth2/v2.0/token":
                grant = form.get("grant_type", "")
                with SIGNIN.lock:
                    if grant == "urn:ietf:params:oauth:grant-type:device_code":
                        state = SIGNIN.pending.get(form.get("device_code", ""))
                        if state is None:
                            return self.reply(400, {"error": "expired_token", "error_description": "The device code is not known."})
                        if not state["approved"]:
                            return self.reply(400, {"error": "authorization_pending", "error_description": "The user has not yet approved."})
                        del SIGNIN.pending[form["device_code"]]
                        return self.reply(200, SIGNIN.pair())
                    if grant == "refresh_token":
                        if form.get("refresh_token", "") not in SIGNIN.refresh:
                            return self.reply(400, {"error": "invalid_grant", "error_description": "The refresh token is not valid."})
                        SIGNIN.refresh.discard(form["refresh_token"])
                        return self.reply(200, SIGNIN.pair())
                return self.reply(400, {"error": "unsupported_grant_type", "error_description": "Grant " + grant + " is not supported."})
        try:
            request = json.loads(raw or b"{}")
        except ValueError:
            return self.reply(400, {"error": "bad_request"})
        if host == "user.auth.xboxlive.com" and path == "/user/authenticate":
            ticket = request.get("Properties", {}).get("RpsTicket", "")
            if ticket[2:] not in SIGNIN.tokens:
                return self.reply(401, {})
            return self.reply(200, {"Token": "xbl-" + secrets.token_hex(12), "DisplayClaims": {"xui": [{"uhs": "8421"}]}})
        if host == "xsts.auth.xboxlive.com" and path == "/xsts/authorize":
            if not any(t.startswith("xbl-") for t in request.get("Properties", {}).get("UserTokens", [])):
                return self.reply(401, {"XErr": 2148916233, "Message": ""})
            return self.reply(200, {"Token": "xsts-" + secrets.token_hex(12), "DisplayClaims": {"xui": [{"uhs": "8421", "xid": "2535400000000000"}]}})
        if host == "api.minecraftservices.com" and path == "/authentication/login_with_xbox":
            if not request.get("identityToken", "").startswith("XBL3.0 x=8421;xsts-"):
                return self.reply(401, {"errorMessage": "Invalid identity token"})
            return self.reply(200, {"username": "stub", "access_token": "mc-" + secrets.token_hex(12), "token_type": "Bearer", "expires_in": 86400})
        self.reply(404, {"error": "not_found", "path": path})


def main(handler=Handler):
    global CATALOGUE, SIGNIN
    cert, key, javaw = sys.argv[1:4]
    CATALOGUE = Catalogue(open(javaw, "rb").read())
    SIGNIN = SignIn()
    server = ThreadingHTTPServer(("127.0.0.1", 443), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("stub services listening on 127.0.0.1:443", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

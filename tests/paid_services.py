#!/usr/bin/env python3
"""
Test-only wrapper of stubs/services.py. A POST to /tests/paid with {"paid": true} makes the
entitlements answer list the game, so that tests can sign in an account and reach the account
jobs behind the launcher's licence check. A POST to /tests/fault with {"fault": NAME} makes the
next answers faulty: "jre-hash" (Java archive checksum does not match), "jre-escape" (an archive
entry climbs out of the install folder), "fabric-library" (a Fabric library without a URL).
Nothing outside tests/ uses it.
"""
import json, os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "stubs"))
import services


class PaidHandler(services.Handler):
    paid = False
    fault = ""

    def do_POST(self):
        if self.path in ("/tests/paid", "/tests/fault"):
            body = json.loads(self.body())
            PaidHandler.paid = bool(body.get("paid", PaidHandler.paid))
            PaidHandler.fault = body.get("fault", PaidHandler.fault)
            return self.reply(200, {})
        super().do_POST()

    def do_GET(self):
        host = self.headers.get("Host", "").split(":")[0]
        if PaidHandler.fault == "jre-hash" and host == "api.adoptium.net" and self.path.startswith("/v3/"):
            return self.reply(200, [{"binary": {"package": {"link": "https://api.adoptium.net/files/jre21-windows-x64.zip", "checksum": "0" * 64}}}])
        if PaidHandler.fault == "jre-escape" and host == "api.adoptium.net":
            data = services.zipped({"../escaped.txt": b"x"})
            if self.path.startswith("/v3/"):
                return self.reply(200, [{"binary": {"package": {"link": "https://api.adoptium.net/files/escape.zip", "checksum": services.hashlib.sha256(data).hexdigest()}}}])
            return self.reply(200, data, "application/zip")
        if PaidHandler.fault == "fabric-library" and host == "meta.fabricmc.net" and self.path.endswith("/profile/json"):
            mc = self.path.split("/")[4]
            return self.reply(200, {"id": "fabric-loader-bad-" + mc, "inheritsFrom": mc, "libraries": [{"name": "net.fabricmc:broken:1.0"}]})
        super().do_GET()

    def entitlements(self):
        if PaidHandler.paid:
            return {"items": [{"name": "product_minecraft"}, {"name": "game_minecraft"}], "signature": "", "keyId": ""}
        return super().entitlements()


services.main(PaidHandler)

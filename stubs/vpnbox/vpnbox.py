#!/usr/bin/env python3
"""Stand-in for the VPN Box appliance (it commands other machines, so it is not rebuilt).

It answers the HTTPS routes that ApiParser.Call maps, from in-memory state started from a seed
file, and the updater's feed over HTTPS. Its certificate, made at start, is signed by a local
authority (ca/ca.pem beside this file, made once) that the machine is to trust:
  cert-sync --user "$(python3 vpnbox.py --authority)"
Devices marked "online" in the seed poll the box by themselves, as a real device would.

  vpnbox.py --seed seed_p2p.json --port 8443 --vpn-base 127.0.0.10
            [--feed-port 443 --feed-version 1.1.0.0 --setup FILE]
"""
import argparse, base64, hashlib, ipaddress, json, os, ssl, subprocess, tempfile, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OK, ERROR, INVALID, AUTH_FAILED, NO_PERMISSION, NOT_FOUND = 0, 1, 2, 3, 4, 6
ADMIN, CLIENT, DEVICE = "1", "2", "3"
CONFIGURATION_UPDATED, CONFIGURED, UPGRADE, DOWNLOADED, DOWNLOADING = 1, 2, 7, 8, 10

CONF = """client
dev tun
proto tcp-client
remote {SERVER} {PORT}
ca {PATH_CA}
cert {PATH_CERT}
key {PATH_KEY}
tls-auth {PATH_TA} 1
auth-user-pass {PATH_AUTHFILE}
ifconfig %s %s
"""


def sha1(text):
    return hashlib.sha1(text.encode()).hexdigest()


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def b64(text):
    return base64.b64encode(text.encode()).decode()


def pem(kind):
    """Key material made for each request: random bytes in PEM armour."""
    body = base64.encodebytes(os.urandom(256)).decode()
    return "-----BEGIN %s-----\n%s-----END %s-----\n" % (kind, body, kind)


class Box:
    def __init__(self, seed, vpn_base):
        self.lock = threading.RLock()
        self.vpn_base = ipaddress.ip_address(vpn_base)
        self.log = []
        self.served = 0
        self.state = {
            "settings": {"NAME": seed["name"], "MODE": str(seed["mode"]), "LAN": "0", "IP": "127.0.0.1",
                         "NETMASK": "255.0.0.0", "GW": "127.0.0.1", "DNS": "127.0.0.1", "DHCP": "0"},
            "version": seed.get("version", "2.3.0.0"), "model": seed.get("model", "VPNBOX2"),
            "mac": seed.get("mac", "02:00:00:00:00:01"),
            "users": {}, "groups": {}, "devices": {}, "next_group": 1, "next_device": 1,
            "blacklist": {}, "license": None, "lan_holder": None, "service_users": [],
            "upgrades": seed.get("upgrades", []),
        }
        for u in seed["users"]:
            self.state["users"][u["username"]] = {"username": u["username"], "password": sha1(u["password"]),
                                                  "group": str(u.get("group", "")), "permission": str(u["permission"]),
                                                  "ip": u.get("ip", ""), "netmask": u.get("netmask", "")}
        for g in seed.get("groups", []):
            self.add_group(g["name"])
        self.online = []
        for d in seed.get("devices", []):
            dev = self.register(d)
            self.update_device(dev["id"], {"status": str(CONFIGURATION_UPDATED)})
            for gid in d.get("groups", []):
                self.state["groups"][str(gid)]["devices"].append(dev["id"])
            if d.get("online"):
                self.online.append(dev["id"])
            else:
                dev["seen"] = "2020-01-01T00:00:00Z"
                dev["status"] = CONFIGURED
        threading.Thread(target=self.devices_poll, daemon=True).start()

    # devices
    def register(self, d):
        with self.lock:
            n = self.state["next_device"]
            self.state["next_device"] += 1
            dev = {"id": str(n), "tag": d.get("tag", ""), "mac": d.get("mac", ""), "imei": d.get("imei", ""),
                   "ip": d.get("ip", ""), "netmask": d.get("netmask", ""), "seen": now(), "status": 0,
                   "port": str(1194 + n), "vpn": str(self.vpn_base + n), "l2": 0, "l2_start": None, "l2_end": None,
                   "logged_user": "", "conn_uptime": 0, "conn_recconnect_count": 0, "conn_last_reconnect": None,
                   "mobile_sig_lvl": 5, "fwver": d.get("fwver", "Z-PASS1_330-4.1.0.0"), "prodname": d.get("prodname", "Z-PASS1"),
                   "hwver": 0, "ethmode": 1, "bridge": False, "mqtt": False, "description": "",
                   "default_lat": "", "default_lng": "", "pending": None}
            self.state["devices"][dev["id"]] = dev
            return dev

    def poll(self, dev):
        """A device's poll: it is seen now, takes its new configuration and moves its upgrade on."""
        with self.lock:
            dev["seen"] = now()
            dev["conn_uptime"] += 1
            if dev["status"] == CONFIGURATION_UPDATED:
                dev["status"] = CONFIGURED
            elif dev["status"] in (UPGRADE, DOWNLOADING, DOWNLOADED):
                dev["status"] = {UPGRADE: DOWNLOADING, DOWNLOADING: DOWNLOADED, DOWNLOADED: CONFIGURED}[dev["status"]]
            data = {"status": str(dev["status"]), "ip": dev["ip"], "netmask": dev["netmask"], "vpn": dev["vpn"], "port": dev["port"]}
            if dev["pending"]:
                data.update(dev["pending"])
                dev["pending"] = None
            return data

    def devices_poll(self):
        while True:
            for i in list(self.online):
                if i in self.state["devices"]:
                    self.poll(self.state["devices"][i])
            time.sleep(5)

    def update_device(self, i, data):
        dev = self.state["devices"][i]
        for k, v in data.items():
            if k in ("status", "l2"):
                dev[k] = int(v)
            elif k in dev and k not in ("id", "seen", "vpn", "port"):
                dev[k] = v

    def device_view(self, dev):
        view = {k: v for k, v in dev.items() if k != "pending"}
        view["groups"] = sum(1 for g in self.state["groups"].values() if dev["id"] in g["devices"])
        view["up"] = dev["status"] == CONFIGURED
        return view

    def user_devices(self, user):
        if user["permission"] == ADMIN:
            return list(self.state["devices"].values())
        group = self.state["groups"].get(user["group"])
        return [self.state["devices"][i] for i in (group["devices"] if group else []) if i in self.state["devices"]]

    def add_group(self, name):
        gid = str(self.state["next_group"])
        self.state["next_group"] += 1
        self.state["groups"][gid] = {"id": int(gid), "name": name, "devices": []}
        return gid

    def client_ip(self, user):
        return str(self.vpn_base + 200 + sorted(self.state["users"]).index(user["username"]))

    def tunnel(self, user, holder):
        """OpenVPN client files for user; already_logged tells whether holder is someone else."""
        conf = CONF % (self.client_ip(user), "255.255.255.0")
        return {"ca": b64(pem("CERTIFICATE")), "crt": b64(pem("CERTIFICATE")), "key": b64(pem("PRIVATE KEY")),
                "ta": b64(pem("OpenVPN Static key V1")), "conf": b64(conf), "proto": "0",
                "already_logged": str(bool(holder) and holder != user["username"]).lower(), "logged_user": holder or ""}

    # requests
    def handle(self, method, path, user, body):
        s = self.state
        settings = s["settings"]
        p2p = settings["MODE"] == "1"
        seg = [x for x in path.split("/") if x]
        route = "/".join(seg)
        admin = user["permission"] == ADMIN

        if route == "client/mode":
            data = {"name": settings["NAME"], "permission": user["permission"], "mode": settings["MODE"],
                    "version": s["version"], "model": s["model"], "mac": s["mac"], "datetime": now()}
            if "GMAP_KEY" in settings:
                data.update({"gmap_key": settings["GMAP_KEY"], "gmap_type": settings["GMAP_TYPE"], "gmap_zoom": settings["GMAP_ZOOM"]})
            if not p2p:
                data.update({"server": settings["IP"], "vpn": self.client_ip(user)})
            return OK, data
        if route == "client/service":
            holder = user["username"] if user["username"] in s["service_users"] else None
            if not holder:
                s["service_users"].append(user["username"])
            return OK, self.tunnel(user, holder)
        if route == "client/devices/v2":
            return OK, [self.device_view(d) for d in self.user_devices(user)]
        if seg[:3] == ["client", "devices", "v2"] and len(seg) == 5:
            i, connect = seg[4], seg[3] == "connect"
            if not p2p:  # a Single-LAN box has one LAN, whatever the device
                holder = s["lan_holder"]
                if connect and not holder:
                    s["lan_holder"] = user["username"]
                elif not connect and holder == user["username"]:
                    s["lan_holder"] = None
            else:
                dev = next((d for d in self.user_devices(user) if d["id"] == i), None)
                if dev is None:
                    return NOT_FOUND, None
                holder = dev["logged_user"]
                if connect and not holder:
                    dev["logged_user"] = user["username"]
                    dev["conn_recconnect_count"] += 1
                    dev["conn_last_reconnect"] = now()
                elif not connect and holder == user["username"]:
                    dev["logged_user"] = ""
            if not connect:
                return OK, {"disconnected": i}
            return OK, self.tunnel(user, holder)
        if seg[:3] == ["client", "devices", "v1"]:
            if user["permission"] not in (ADMIN, DEVICE):
                return NO_PERMISSION, None
            if len(seg) == 3:
                return OK, {"id": self.register(body)["id"]}
            dev = s["devices"].get(seg[3])
            return (OK, self.poll(dev)) if dev else (NOT_FOUND, None)
        if seg[:2] == ["client", "set"] and len(seg) == 3:
            if seg[2] not in [d["id"] for d in self.user_devices(user)]:
                return NOT_FOUND, None
            self.update_device(seg[2], body)
            return OK, None

        if not admin:
            return NO_PERMISSION, None
        if route == "admin/system" and method == "GET":
            data = dict(settings)
            data.update({"LOAD": "%.2f" % os.getloadavg()[0], "RAM": "%d" % (os.sysconf("SC_PAGE_SIZE") * os.sysconf("SC_AVPHYS_PAGES") // 2**20),
                         "BW": str(self.served), "TEMP": "-", "CURRENT_IP": settings["IP"], "CURRENT_NETMASK": settings["NETMASK"],
                         "DATETIME": now(), "LICENSE_VALID": "false", "LICENSE_DEVICES": "0",
                         "LICENSE_NAME": s["license"] or "NONE", "LICENSE_EXPIRED": "true",
                         "BLACKLIST": ",".join("%s|%s" % kv for kv in s["blacklist"].items())})
            return OK, data
        if route == "admin/system" and method == "POST":
            settings.update({k: v for k, v in body.items() if k != "CONFIG" and v is not None})
            return OK, None
        if route == "admin/system/logging":
            return OK, {str(n): line for n, line in enumerate(self.log[-200:])}
        if route == "admin/system/backup":
            return OK, {"backup": b64(json.dumps(s))}
        if route == "admin/system/restore":
            s.clear()
            s.update(json.loads(base64.b64decode(body["backup"])))
            return OK, None
        if route == "admin/system/blacklist":
            s["blacklist"].update(body)
            return OK, None
        if route == "admin/system/blacklist/update":
            s["blacklist"] = dict(body)
            return OK, None
        if route == "admin/system/license":
            s["license"] = base64.b64decode(body["license"]).decode(errors="replace")
            return OK, None
        if route == "admin/upgrade-available":
            return OK, s["upgrades"]

        if seg[:2] == ["admin", "users"]:
            if method == "GET":
                return OK, [dict({k: v for k, v in u.items() if k != "password"}, group_id=u["group"],
                                 group=s["groups"].get(u["group"], {}).get("name", ""), vpn=self.client_ip(u))
                            for u in s["users"].values()]
            if method == "POST" and len(seg) == 2:
                if body["username"] in s["users"]:
                    return INVALID, None
                s["users"][body["username"]] = {"username": body["username"], "password": body["password"], "group": body["group"],
                                                "permission": CLIENT, "ip": body["ip"], "netmask": body["netmask"]}
                return OK, None
            u = s["users"].get(seg[2])
            if u is None:
                return NOT_FOUND, None
            if method == "DELETE":
                del s["users"][seg[2]]
            else:
                u.update(body)
            return OK, None

        if seg[:3] == ["admin", "groups", "associate"]:
            g, i = s["groups"].get(seg[3]), seg[4]
            if g is None or i not in s["devices"]:
                return NOT_FOUND, None
            if method == "POST" and i not in g["devices"]:
                g["devices"].append(i)
            elif method == "DELETE" and i in g["devices"]:
                g["devices"].remove(i)
            return OK, None
        if seg[:3] in (["admin", "groups", "devices"], ["admin", "groups", "devices-free"]):
            g = s["groups"].get(seg[3])
            if g is None:
                return NOT_FOUND, None
            free = seg[2] == "devices-free"
            return OK, [self.device_view(d) for i, d in s["devices"].items() if (i in g["devices"]) != free]
        if seg[:2] == ["admin", "groups"]:
            if method == "GET":
                return OK, [{"id": g["id"], "name": g["name"]} for g in s["groups"].values()]
            if method == "POST" and len(seg) == 2:
                return OK, {"id": self.add_group(body["group"])}
            if seg[2] not in s["groups"]:
                return NOT_FOUND, None
            if method == "DELETE":
                del s["groups"][seg[2]]
            else:
                s["groups"][seg[2]]["name"] = body["group"]
            return OK, None

        if seg[:3] == ["admin", "devices", "by"]:
            dev = next((d for d in s["devices"].values() if d["imei"] == seg[3]), None)
            return (OK, {k: str(v) for k, v in self.device_view(dev).items()}) if dev else (NOT_FOUND, None)
        if seg[:2] == ["admin", "devices"]:
            if len(seg) == 2:
                return OK, [self.device_view(d) for d in s["devices"].values()]
            action, i = (seg[2], seg[3]) if len(seg) == 4 else (None, seg[2])
            dev = s["devices"].get(i)
            if dev is None:
                return NOT_FOUND, None
            if method == "DELETE":
                del s["devices"][i]
                for g in s["groups"].values():
                    if i in g["devices"]:
                        g["devices"].remove(i)
            elif action == "reset":
                dev["conn_uptime"] = dev["conn_recconnect_count"] = 0
            elif action == "command":
                dev["pending"] = {"cmd": body["cmd"], "code": body["code"]}
            elif action == "upgrade":
                if body["upgrade"] not in s["upgrades"]:
                    return INVALID, None
                dev["status"] = UPGRADE
            else:
                self.update_device(i, body)
            return OK, None
        return NOT_FOUND, None


class Handler(BaseHTTPRequestHandler):
    box = None

    def reply(self, obj):
        raw = json.dumps(obj).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)
        self.box.served += len(raw)

    def serve(self):
        box = self.box
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}") if length else {}
        name = self.headers.get("vpn-box-username", "")
        with box.lock:
            user = box.state["users"].get(name)
            if user is None or user["password"] != sha1(self.headers.get("vpn-box-password", "")):
                code, data = AUTH_FAILED, None
            else:
                try:
                    code, data = box.handle(self.command, self.path.split("?")[0], user, body)
                except (KeyError, ValueError, TypeError, IndexError):
                    code, data = INVALID, None
            box.log.append("%s %s %s %s -> %d" % (now(), name, self.command, self.path, code))
        self.reply({"response": code, "data": data})

    do_GET = do_POST = do_DELETE = serve

    def log_message(self, fmt, *args):
        pass


def feed_handler(version, setup):
    class Feed(BaseHTTPRequestHandler):
        def do_GET(self):
            name = self.path.rsplit("/", 1)[-1]
            if name.endswith("_ver.xml"):
                url = "https://%s/Software/VPNBOX2/%s" % (self.headers.get("Host", "localhost"), "vb_client_setup.exe" if "nogui" in name else "vb_manager_setup.exe")
                raw = ("<vb><version>%s</version><url>%s</url></vb>" % (version, url)).encode()
            elif name.endswith("_setup.exe") and setup:
                raw = open(setup, "rb").read()
            else:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Length", str(len(raw)))
            self.end_headers()
            self.wfile.write(raw)

        def log_message(self, fmt, *args):
            pass
    return Feed


AUTHORITY = os.path.join(os.path.dirname(os.path.abspath(__file__)), "ca")


def authority():
    """The local authority's certificate and key, made on first use. Its name is its own: Mono's
    store files an authority under its name's hash."""
    cert, key = os.path.join(AUTHORITY, "ca.pem"), os.path.join(AUTHORITY, "ca.key")
    if not os.path.isfile(cert):
        os.makedirs(AUTHORITY, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=VPN Box stand-in authority " + os.urandom(4).hex(), "-addext", "basicConstraints=critical,CA:TRUE",
                        "-addext", "keyUsage=critical,keyCertSign,cRLSign", "-keyout", key, "-out", cert],
                       check=True, capture_output=True)
    return cert, key


def certificate(folder):
    """A server certificate for this machine and the feed's host, signed by the authority. Mono
    matches a name against the DNS entries only, so the address is one too."""
    ca, ca_key = authority()
    cert, key, request = (os.path.join(folder, n) for n in ("cert.pem", "key.pem", "request.pem"))
    subprocess.run(["openssl", "req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=vpnbox",
                    "-keyout", key, "-out", request], check=True, capture_output=True)
    with open(os.path.join(folder, "ext.cnf"), "w") as ext:
        ext.write("subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:www.updates.example\n"
                  "basicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
    subprocess.run(["openssl", "x509", "-req", "-in", request, "-CA", ca, "-CAkey", ca_key, "-set_serial",
                    str(int.from_bytes(os.urandom(8), "big")), "-days", "2", "-extfile", ext.name, "-out", cert],
                   check=True, capture_output=True)
    return cert, key


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--authority", action="store_true", help="make the authority if needed, print its certificate's path")
    ap.add_argument("--seed")
    ap.add_argument("--port", type=int, default=8443)
    ap.add_argument("--vpn-base", default="127.0.0.10")
    ap.add_argument("--feed-port", type=int)
    ap.add_argument("--feed-version", default="1.0.0.0")
    ap.add_argument("--setup")
    a = ap.parse_args()
    if a.authority:
        print(authority()[0])
        return
    if not a.seed:
        ap.error("--seed is required")

    Handler.box = Box(json.load(open(a.seed)), a.vpn_base)
    folder = tempfile.mkdtemp(prefix="vpnbox-")
    cert, key = certificate(folder)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    if a.feed_port:
        feed = ThreadingHTTPServer(("127.0.0.1", a.feed_port), feed_handler(a.feed_version, a.setup))
        feed.socket = context.wrap_socket(feed.socket, server_side=True)
        threading.Thread(target=feed.serve_forever, daemon=True).start()
    print("VPN Box stand-in on https://127.0.0.1:%d" % a.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
# Thay thế: máy chủ cập nhật (download.vendor.example cho AutoUpdater, ota.example cho FirmwareUpdateClient).
# Phục vụ file thật từ một thư mục trên 127.0.0.1; JSON được dựng từ các file có mặt.
#
# Thư mục gốc (--root):
#   files/Led/SeldaFen/SeldaFen-<a.b.c.d>.zip   gói ứng dụng (+ <cùng tên>.txt = ghi chú); mq.json dựng từ bản cao nhất
#   firmware/<HWCODE>/<maj>.<min>.<patch>[-pre].bin   firmware (+ <cùng tên>.txt = ghi chú phát hành)
import argparse, datetime, hashlib, json, os, re, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

ROOT = "."
FW_NAME = re.compile(r"^(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z.]+))?$")
APP_VER = re.compile(r"(\d+(?:\.\d+){1,3})")


def notes_for(path):
    t = os.path.splitext(path)[0] + ".txt"
    return open(t, encoding="utf-8").read().strip() if os.path.isfile(t) else None


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for b in iter(lambda: f.read(1 << 16), b""):
            h.update(b)
    return h.hexdigest()


def firmware_entries(hw=None):
    """Mọi file firmware (hoặc của một mã mạch): (hw, (maj, min, patch), pre, path)."""
    base = os.path.join(ROOT, "firmware")
    hws = [hw] if hw else (sorted(os.listdir(base)) if os.path.isdir(base) else [])
    for h in hws:
        d = os.path.join(base, h)
        if not os.path.isdir(d) or h in (".", ".."):
            continue
        for fn in sorted(os.listdir(d)):
            stem, ext = os.path.splitext(fn)
            m = FW_NAME.match(stem)
            if m and ext != ".txt" and os.path.isfile(os.path.join(d, fn)):
                yield h, tuple(int(x) for x in m.group(1, 2, 3)), m.group(4) or "", os.path.join(d, fn)


def file_id(digest):
    return str(uuid.UUID(digest[:32]))   # id ổn định = 128 bit đầu của SHA-256


def latest_json(hw):
    entries = list(firmware_entries(hw))
    if not entries:
        return None
    h, (ma, mi, pa), pre, path = max(entries, key=lambda e: e[1])
    digest = sha256(path)
    mtime = datetime.datetime.fromtimestamp(os.path.getmtime(path), datetime.timezone.utc)
    return {
        "hardwareCode": h, "hardwareName": h,
        "version": f"{ma}.{mi}.{pa}" + (f"-{pre}" if pre else ""),
        "versionMajor": ma, "versionMinor": mi, "versionPatch": pa, "versionPreRelease": pre,
        "releaseDate": mtime.isoformat(timespec="seconds"),
        "releaseNotes": notes_for(path),
        "file": {"id": file_id(digest), "fileName": os.path.basename(path),
                 "sizeBytes": os.path.getsize(path), "sha256": digest},
    }


def manifest_json(dir_path, url_dir, host):
    best = None
    for fn in sorted(os.listdir(dir_path)):
        m = APP_VER.search(fn)
        if not m or fn.endswith((".txt", ".json")) or not os.path.isfile(os.path.join(dir_path, fn)):
            continue
        ver = tuple(int(x) for x in m.group(1).split("."))
        if best is None or ver > best[0]:
            best = (ver, m.group(1), fn)
    if best is None:
        return None
    return {"version": best[1], "url": f"http://{host}{url_dir}{quote(best[2])}",
            "notes": notes_for(os.path.join(dir_path, best[2])) or ""}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer(True)

    def do_HEAD(self):
        self.answer(False)

    def answer(self, body):
        path = unquote(urlsplit(self.path).path)   # bỏ ?v=... của AutoUpdater
        parts = [p for p in path.split("/") if p]
        if parts[:4] == ["api", "v1", "updates", "hardware"] and len(parts) == 6 and parts[5] == "latest":
            hw = parts[4].strip()
            if not hw or "/" in hw or hw.startswith("."):
                return self.send_error(404)
            fw = latest_json(hw)
            return self.send_json(fw, body) if fw else self.send_error(404, "no firmware for " + hw)
        if parts[:4] == ["api", "v1", "updates", "files"] and len(parts) == 6 and parts[5] == "download":
            for *_, p in firmware_entries():
                if file_id(sha256(p)) == parts[4].lower():
                    return self.send_file(p, body)
            return self.send_error(404)
        if ".." in parts:
            return self.send_error(404)
        local = os.path.join(ROOT, *parts)
        if os.path.isfile(local):
            return self.send_file(local, body)
        if parts and parts[-1] == "mq.json" and os.path.isdir(os.path.dirname(local)):
            url_dir = "/" + "/".join(quote(p) for p in parts[:-1]) + "/"
            mf = manifest_json(os.path.dirname(local), url_dir, self.headers.get("Host") or "127.0.0.1")
            if mf:
                return self.send_json(mf, body)
        self.send_error(404)

    def send_json(self, obj, body):
        data = json.dumps(obj, ensure_ascii=False, indent=2).encode("utf-8")
        self.send_bytes(data, "application/json; charset=utf-8", body)

    def send_file(self, path, body):
        with open(path, "rb") as f:
            self.send_bytes(f.read(), "application/octet-stream", body)

    def send_bytes(self, data, ctype, body):
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        if body:
            self.wfile.write(data)

    def log_error(self, *args):   # đã có dòng log_request kèm mã lỗi
        pass

    def log_message(self, fmt, *args):
        print(f"{self.command} {self.path} -> " + (fmt % args).split('" ', 1)[-1], flush=True)


def main():
    global ROOT
    ap = argparse.ArgumentParser(description="update servers stand-in (127.0.0.1 only)")
    ap.add_argument("--root", required=True, help="folder served (see the top of this file)")
    ap.add_argument("--port", type=int, default=8088)
    ap.add_argument("--seconds", type=float, default=0, help="stop after this many seconds (0 = run until Ctrl+C)")
    a = ap.parse_args()
    ROOT = os.path.abspath(a.root)
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print(f"SERVE {ROOT} on http://127.0.0.1:{a.port}/", flush=True)
    if a.seconds > 0:
        threading.Timer(a.seconds, srv.shutdown).start()
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    print("STOP", flush=True)


if __name__ == "__main__":
    main()

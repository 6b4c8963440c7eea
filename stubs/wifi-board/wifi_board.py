#!/usr/bin/env python3
# Thay thế: mạch LED Wi-Fi ESP32 (chương trình giả lập nhỏ). Báo danh UDP tới 127.0.0.1:3233,
# nhận WebSocket trên 127.0.0.1 và in ra mỗi gói nhận được (CONFIG, FRAME, BLANK). Chỉ dùng loopback.
import argparse, base64, hashlib, socket, struct, sys, threading, time

ANNOUNCE_PORT = 3233        # SeldaFenDeviceDiscovery.AnnouncePort
ANNOUNCE_EVERY = 2.0        # app xoá thiết bị sau 7 s không báo danh
WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


def log(s):
    print(s, flush=True)


def recv_exact(c, n):
    b = b""
    while len(b) < n:
        part = c.recv(n - len(b))
        if not part:
            raise EOFError
        b += part
    return b


def handshake(c):
    req = b""
    while b"\r\n\r\n" not in req:
        part = c.recv(4096)
        if not part or len(req) > 16384:
            raise EOFError
        req += part
    lines = req.split(b"\r\n\r\n", 1)[0].decode("latin-1").split("\r\n")
    hdr = {k.strip().lower(): v.strip() for k, _, v in (l.partition(":") for l in lines[1:])}
    key = hdr.get("sec-websocket-key", "")
    accept = base64.b64encode(hashlib.sha1((key + WS_GUID).encode()).digest()).decode()
    c.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
               f"Sec-WebSocket-Accept: {accept}\r\n\r\n").encode())
    return lines[0]


def read_frame(c):
    b0, b1 = recv_exact(c, 2)
    n = b1 & 0x7F
    if n == 126:
        n = struct.unpack(">H", recv_exact(c, 2))[0]
    elif n == 127:
        n = struct.unpack(">Q", recv_exact(c, 8))[0]
    mask = recv_exact(c, 4) if b1 & 0x80 else b"\0\0\0\0"
    data = recv_exact(c, n)
    if n:   # bỏ mặt nạ: XOR cả khối một lần
        k = (mask * (n // 4 + 1))[:n]
        data = (int.from_bytes(data, "big") ^ int.from_bytes(k, "big")).to_bytes(n, "big")
    return bool(b0 & 0x80), b0 & 0x0F, data


def send_frame(c, op, data=b""):
    c.sendall(bytes([0x80 | op, len(data)]) + data)   # chỉ gói nhỏ (close/pong)


class Board:
    def __init__(self):
        self.ports = 0
        self.max_leds = 0
        self.frames = 0

    def message(self, tag, m):
        if not m:
            log(f"{tag} EMPTY")
        elif m[0] == 0x01 and len(m) >= 4:
            self.ports, self.max_leds = m[1], m[2] | (m[3] << 8)
            self.frames = 0
            log(f"{tag} CONFIG {len(m)} B ports={self.ports} maxLedsPerPort={self.max_leds}")
        elif m[0] == 0x02:
            self.frames += 1
            want = 1 + self.ports * self.max_leds * 3
            px = m[1:]
            lit = sum(1 for i in range(0, len(px) - 2, 3) if px[i] or px[i + 1] or px[i + 2])
            log(f"{tag} FRAME #{self.frames} {len(m)} B (expected {want}) lit={lit} first={px[:3].hex()}")
        elif m[0] == 0x03:
            log(f"{tag} BLANK {len(m)} B")
        else:
            log(f"{tag} UNKNOWN type=0x{m[0]:02x} {len(m)} B")


def serve_client(c, addr):
    tag = f"[{addr[0]}:{addr[1]}]"
    board = Board()
    try:
        c.settimeout(None)
        log(f"{tag} CONNECT {handshake(c)}")
        buf, kind = b"", 0
        while True:
            fin, op, data = read_frame(c)
            if op == 0x8:
                code = struct.unpack(">H", data[:2])[0] if len(data) >= 2 else 0
                log(f"{tag} CLOSE code={code} reason={data[2:].decode(errors='replace')!r}")
                send_frame(c, 0x8, data[:2])
                break
            if op == 0x9:
                send_frame(c, 0xA, data[:125])
                continue
            if op == 0xA:
                continue
            if op in (0x1, 0x2):
                buf, kind = data, op
            else:                       # 0x0: phần nối tiếp
                buf += data
            if fin:
                if kind == 0x1:
                    log(f"{tag} TEXT {len(buf)} B {buf[:60]!r}")
                else:
                    board.message(tag, buf)
                buf = b""
    except (EOFError, OSError) as e:
        log(f"{tag} DISCONNECT {type(e).__name__}")
    finally:
        c.close()


def main():
    ap = argparse.ArgumentParser(description="ESP32 Wi-Fi LED board stand-in (loopback only)")
    ap.add_argument("--name", default="ESP32-SIM")
    ap.add_argument("--port", type=int, default=3232, help="WebSocket port")
    ap.add_argument("--ports", type=int, default=8)
    ap.add_argument("--units", type=int, default=1024, help="units (LEDs) per port")
    ap.add_argument("--addr", default="127.0.0.1", help="loopback address 127.x.y.z (one per board)")
    ap.add_argument("--seconds", type=float, default=0, help="stop after this many seconds (0 = run until Ctrl+C)")
    a = ap.parse_args()
    if not a.addr.startswith("127."):
        sys.exit("only loopback addresses (127.x.y.z)")

    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((a.addr, a.port))
    srv.listen(4)

    def accept_loop():
        while True:
            c, addr = srv.accept()
            threading.Thread(target=serve_client, args=(c, addr), daemon=True).start()
    threading.Thread(target=accept_loop, daemon=True).start()

    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind((a.addr, 0))
    msg = f"MQLED|{a.name}|{a.port}|{a.ports}|{a.units}".encode("ascii")
    log(f"ANNOUNCE {msg.decode()} -> 127.0.0.1:{ANNOUNCE_PORT} every {ANNOUNCE_EVERY:g} s; ws://{a.addr}:{a.port}/")
    end = time.monotonic() + a.seconds if a.seconds > 0 else None
    try:
        while end is None or time.monotonic() < end:
            udp.sendto(msg, ("127.0.0.1", ANNOUNCE_PORT))
            time.sleep(ANNOUNCE_EVERY if end is None else max(0, min(ANNOUNCE_EVERY, end - time.monotonic())))
    except KeyboardInterrupt:
        pass
    log("STOP")


if __name__ == "__main__":
    main()

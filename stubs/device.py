#!/usr/bin/env python3
# Stand-in for a switchable power-socket device, so that MultiDevice can be tried on this machine.
# It listens on UDP port 75 of its own address, answers "wer da?" and the switch commands to port 77
# of the sender, and every few seconds sends its status line and a short power message to port 77
# of the target address. Its 8 sockets are state kept here.
import argparse, base64, math, socket, threading, time

p = argparse.ArgumentParser()
p.add_argument("--address", default="127.0.0.1")
p.add_argument("--host-name", default="Device1")
p.add_argument("--target", default="127.0.0.1")
p.add_argument("--user", default="admin")
p.add_argument("--password", default="admin")
p.add_argument("--xor", default="xor", help="'xor' or another word: how the switch commands carry user and password")
p.add_argument("--interval", type=float, default=3)
a = p.parse_args()

sockets = [False] * 8
sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind((a.address, 75))


def power():
    on = sockets.count(True)
    current = on * 0.5
    active = 230.0 * current * 0.9
    apparent = 230.0 * current
    return [230.0, current, 50.0, active, apparent, math.sqrt(apparent ** 2 - active ** 2), 0.9 if on else 1.0]


def status():
    f = ["NET-PwrCtrl", a.host_name, a.address, "255.0.0.0", "127.0.0.1", "00-04-A3-0B-00-%02X" % int(a.address.split(".")[-1])]
    f += ["Socket%d,%d" % (i + 1, s) for i, s in enumerate(sockets)]
    f += ["0", "80"] + ["IO%d,%d,%d" % (i + 1, i >= 4, i % 2) for i in range(8)]
    f += ["23.5°C", "1.0", "P", "p"] + ["%.2f" % x for x in power()]
    f += ["s", "21.4", "45.2", "312", a.xor, ""]
    return ":".join(f).encode()


def send(data, ip):
    sock.sendto(data, (ip, 77))


def tell():
    while True:
        send(status(), a.target)
        send((":".join(["NET-PwrCtrl", a.host_name, a.address] + ["%.2f" % x for x in power()])).encode(), a.target)
        time.sleep(a.interval)


def login_ok(rest):
    plain = (a.user + a.password).encode("ascii", "replace")
    if a.xor != "xor":
        return rest == plain
    key = a.password.encode("ascii", "replace")
    xored = bytes(c ^ key[i % len(key)] for i, c in enumerate(plain)) if key else plain
    return rest == base64.b64encode(xored) + b"\0"


threading.Thread(target=tell, daemon=True).start()
while True:
    data, (ip, port) = sock.recvfrom(1024)
    if data.startswith(b"wer da?"):
        ok, new = True, sockets
    elif data.startswith((b"Sw_on", b"Sw_off")):
        on = data.startswith(b"Sw_on")
        n = len(b"Sw_on") if on else len(b"Sw_off")
        ok, new = login_ok(data[n + 1:]), list(sockets)
        new[int(data[n:n + 1]) - 1] = on
    elif data.startswith(b"Sw") and len(data) > 2:
        ok, new = login_ok(data[3:]), [bool(data[2] >> i & 1) for i in range(8)]
    else:
        continue
    if ok:
        sockets[:] = new
        send(status(), ip)
    else:
        send(("NET-PwrCtrl:%s:NoPass:Err:" % a.host_name).encode(), ip)

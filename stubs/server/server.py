#!/usr/bin/env python3
"""Stand-in for the game's server, as the launcher and the voice client see it.

TCP 44405: accepts and closes each connection (the launcher's status check).
UDP 55999: the proximity voice server. A heartbeat (type 1) records the client and is answered with
a status packet (type 3: the count of other clients nearby); a voice packet (type 2) is relayed,
without its sequence number, as type 4 to every other client nearby. Little-endian, as VoiceMain.cs.
Usage: python3 stubs/server/server.py [--host 127.0.0.1]
"""
import argparse
import socket
import struct
import threading
import time

STATUS_PORT = 44405
VOICE_PORT = 55999
RADIUS = 30.0     # tiles
TIMEOUT = 5.0     # seconds without a packet before a client counts as gone

clients = {}      # id -> dict(addr, map, x, y, name, seen)


def accept_loop(host):
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((host, STATUS_PORT))
    srv.listen()
    while True:
        conn, _ = srv.accept()
        conn.close()


def parse_header(data, with_seq):
    """type(1) id(4) map(1) x(2) y(2) [seq(2)] nameLen(1) name; returns fields and the offset after the name."""
    cid, map_, x, y = struct.unpack_from("<IBHH", data, 1)
    pos = 10 + (2 if with_seq else 0)
    name_len = data[pos]
    name = data[pos + 1:pos + 1 + name_len].decode("utf-8", "replace")
    return cid, map_, x / 10.0, y / 10.0, name, pos + 1 + name_len


def nearby(cid):
    me = clients[cid]
    now = time.time()
    return [c for other, c in clients.items()
            if other != cid and now - c["seen"] < TIMEOUT and c["map"] == me["map"]
            and (c["x"] - me["x"]) ** 2 + (c["y"] - me["y"]) ** 2 <= RADIUS ** 2]


def voice_loop(host):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((host, VOICE_PORT))
    while True:
        data, addr = sock.recvfrom(65535)
        try:
            if data[0] == 1:
                cid, map_, x, y, name, _ = parse_header(data, False)
                clients[cid] = dict(addr=addr, map=map_, x=x, y=y, name=name, seen=time.time())
                sock.sendto(struct.pack("<BHH", 3, len(nearby(cid)), 0), addr)
            elif data[0] == 2:
                cid, map_, x, y, name, _ = parse_header(data, True)
                clients[cid] = dict(addr=addr, map=map_, x=x, y=y, name=name, seen=time.time())
                relay = b"\x04" + data[1:10] + data[12:]
                for c in nearby(cid):
                    sock.sendto(relay, c["addr"])
        except (IndexError, struct.error):
            pass  # a packet too short for its own header


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.1")
    host = ap.parse_args().host
    threading.Thread(target=accept_loop, args=(host,), daemon=True).start()
    print("server stand-in on %s: TCP %d, UDP %d" % (host, STATUS_PORT, VOICE_PORT), flush=True)
    voice_loop(host)

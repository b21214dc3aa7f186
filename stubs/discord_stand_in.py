"""Plain stand-in for the Discord desktop client, which these machines don't have.

Listens on Discord's local IPC socket (discord-ipc-0 in the first set of XDG_RUNTIME_DIR, TMPDIR,
TMP, TEMP, else /tmp), answers the handshake with READY and each SET_ACTIVITY with its reply, and
prints each activity it receives as one JSON line (null for a clear). It serves
stubs/pypresence.py and the DiscordRichPresence package alike.
"""
import json
import os
import socketserver
import struct

from pypresence import socket_path

HANDSHAKE, FRAME, CLOSE, PING, PONG = 0, 1, 2, 3, 4

READY = {
    "cmd": "DISPATCH",
    "evt": "READY",
    "data": {
        "v": 1,
        "user": {"id": "1", "username": "stand-in", "discriminator": "0"},
        "config": {"cdn_host": "cdn.discordapp.com", "api_endpoint": "//discord.com/api",
                   "environment": "production"},
    },
}


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            header = self._read(8)
            if header is None:
                return
            opcode, length = struct.unpack("<ii", header)
            payload = json.loads((self._read(length) or b"{}").decode("utf-8"))
            if opcode == HANDSHAKE:
                self._send(FRAME, READY)
            elif opcode == FRAME and payload.get("cmd") == "SET_ACTIVITY":
                activity = payload["args"].get("activity")
                print(json.dumps(activity, ensure_ascii=False), flush=True)
                self._send(FRAME, {"cmd": "SET_ACTIVITY", "data": activity, "evt": None,
                                   "nonce": payload.get("nonce")})
            elif opcode == PING:
                self._send(PONG, payload)
            elif opcode == CLOSE:
                return

    def _send(self, opcode, payload):
        data = json.dumps(payload).encode("utf-8")
        self.request.sendall(struct.pack("<ii", opcode, len(data)) + data)

    def _read(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data


class Server(socketserver.ThreadingUnixStreamServer):
    daemon_threads = True


if __name__ == "__main__":
    path = socket_path()
    if os.path.exists(path):
        os.remove(path)
    with Server(path, Connection) as server:
        server.serve_forever()

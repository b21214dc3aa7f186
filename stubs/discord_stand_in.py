"""Plain stand-in for the Discord desktop client, which these machines don't have.

Listens on Discord's local IPC socket (discord-ipc-0 in the first set of XDG_RUNTIME_DIR, TMPDIR,
TMP, TEMP, else /tmp), answers the handshake with READY and each SET_ACTIVITY with its reply, and
prints each activity it receives as one JSON line (null for a clear). It serves
stubs/pypresence.py and the DiscordRichPresence package alike.
"""
import json
import os
import socketserver

from pypresence import CLOSE, FRAME, HANDSHAKE, receive_frame, send_frame, socket_path

PING, PONG = 3, 4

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
            try:
                opcode, payload = receive_frame(self.request)
            except ConnectionError:
                return
            if opcode == HANDSHAKE:
                send_frame(self.request, FRAME, READY)
            elif opcode == FRAME and payload.get("cmd") == "SET_ACTIVITY":
                activity = payload["args"].get("activity")
                print(json.dumps(activity, ensure_ascii=False), flush=True)
                send_frame(self.request, FRAME, {"cmd": "SET_ACTIVITY", "data": activity, "evt": None,
                                                 "nonce": payload.get("nonce")})
            elif opcode == PING:
                send_frame(self.request, PONG, payload)
            elif opcode == CLOSE:
                return


class Server(socketserver.ThreadingUnixStreamServer):
    daemon_threads = True


if __name__ == "__main__":
    path = socket_path()
    if os.path.exists(path):
        os.remove(path)
    with Server(path, Connection) as server:
        server.serve_forever()

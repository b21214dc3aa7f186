"""Stand-in for the PyPI package pypresence, which these machines can't install.

Only what discord_rpc.py calls: Presence(client_id), connect(), update(**fields), clear() and
close(), over Discord's local IPC socket (Unix sockets only). On Windows install the real package:
pip install pypresence.
"""
import json
import os
import socket
import struct
import uuid

HANDSHAKE, FRAME, CLOSE = 0, 1, 2


def socket_path():
    """discord-ipc-0 in the first set of XDG_RUNTIME_DIR, TMPDIR, TMP, TEMP, else /tmp."""
    for name in ("XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP"):
        if os.environ.get(name):
            return os.path.join(os.environ[name], "discord-ipc-0")
    return os.path.join("/tmp", "discord-ipc-0")


class Presence:
    def __init__(self, client_id):
        self.client_id = str(client_id)
        self._socket = None

    def connect(self):
        """Opens the socket and sends the handshake; returns Discord's READY."""
        self._socket = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        self._socket.connect(socket_path())
        self._send(HANDSHAKE, {"v": 1, "client_id": self.client_id})
        return self._receive()

    def update(self, details=None, state=None, start=None, end=None, large_image=None,
               large_text=None, small_image=None, small_text=None, buttons=None):
        activity = {
            "details": details,
            "state": state,
            "timestamps": {"start": start, "end": end},
            "assets": {"large_image": large_image, "large_text": large_text,
                       "small_image": small_image, "small_text": small_text},
            "buttons": buttons,
        }
        # Unset values and groups left empty are not sent.
        for key in ("timestamps", "assets"):
            activity[key] = {k: v for k, v in activity[key].items() if v is not None}
        return self._set_activity({k: v for k, v in activity.items() if v not in (None, {})})

    def clear(self):
        return self._set_activity(None)

    def close(self):
        self._send(CLOSE, {})
        self._socket.close()

    def _set_activity(self, activity):
        self._send(FRAME, {"cmd": "SET_ACTIVITY", "args": {"pid": os.getpid(), "activity": activity},
                           "nonce": str(uuid.uuid4())})
        return self._receive()

    def _send(self, opcode, payload):
        data = json.dumps(payload).encode("utf-8")
        self._socket.sendall(struct.pack("<ii", opcode, len(data)) + data)

    def _receive(self):
        opcode, length = struct.unpack("<ii", self._read(8))
        return json.loads(self._read(length).decode("utf-8"))

    def _read(self, count):
        data = b""
        while len(data) < count:
            chunk = self._socket.recv(count - len(data))
            if not chunk:
                raise ConnectionError("Discord closed the connection")
            data += chunk
        return data

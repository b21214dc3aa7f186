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


def send_frame(sock, opcode, payload):
    """Writes one frame: int32 little-endian opcode, int32 little-endian length, UTF-8 JSON."""
    data = json.dumps(payload).encode("utf-8")
    sock.sendall(struct.pack("<ii", opcode, len(data)) + data)


def receive_frame(sock):
    """Reads one frame as (opcode, payload); raises ConnectionError when the other side closes."""
    opcode, length = struct.unpack("<ii", _read(sock, 8))
    return opcode, json.loads(_read(sock, length) or b"{}")


def _read(sock, count):
    data = b""
    while len(data) < count:
        chunk = sock.recv(count - len(data))
        if not chunk:
            raise ConnectionError("Discord closed the connection")
        data += chunk
    return data


class Presence:
    def __init__(self, client_id):
        self.client_id = str(client_id)
        self._socket = None

    def connect(self):
        """Opens the socket and sends the handshake; returns Discord's READY."""
        self._socket = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        self._socket.connect(socket_path())
        send_frame(self._socket, HANDSHAKE, {"v": 1, "client_id": self.client_id})
        return receive_frame(self._socket)[1]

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
        send_frame(self._socket, CLOSE, {})
        self._socket.close()

    def _set_activity(self, activity):
        send_frame(self._socket, FRAME, {"cmd": "SET_ACTIVITY",
                                         "args": {"pid": os.getpid(), "activity": activity},
                                         "nonce": str(uuid.uuid4())})
        return receive_frame(self._socket)[1]

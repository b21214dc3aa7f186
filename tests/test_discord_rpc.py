"""Runs a copy of src/discord_rpc.py as the program does, with stubs/ standing in for pypresence
and the Discord client."""
import json
import os
import queue
import re
import shutil
import subprocess
import sys
import tempfile
import threading
import time
import unittest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
STUBS = os.path.join(ROOT, "stubs")


class DiscordRpcScriptTests(unittest.TestCase):
    def setUp(self):
        self.folder = tempfile.mkdtemp()
        self.addCleanup(shutil.rmtree, self.folder, True)
        self.script_dir = os.path.join(self.folder, "bin")
        os.makedirs(self.script_dir)
        shutil.copy(os.path.join(ROOT, "src", "discord_rpc.py"), self.script_dir)
        os.makedirs(os.path.join(self.folder, "run"))
        self.status_file = os.path.join(self.folder, "appdata", "SpotifyDiscordRPC", "spotify_status.json")
        os.makedirs(os.path.dirname(self.status_file))
        self.env = dict(os.environ, PYTHONPATH=STUBS, DISCORD_CLIENT_ID="123456789",
                        APPDATA=os.path.join(self.folder, "appdata"),
                        XDG_RUNTIME_DIR=os.path.join(self.folder, "run"))

    def start(self, *args, cwd=None, **kwargs):
        process = subprocess.Popen([sys.executable, *args], cwd=cwd, env=self.env, **kwargs)
        if process.stdout:
            self.addCleanup(process.stdout.close)
        self.addCleanup(process.wait)
        self.addCleanup(process.kill)
        return process

    def write_status(self, data):
        with open(self.status_file, "w", encoding="utf-8") as status_file:
            json.dump(data, status_file)

    def test_status_reaches_stand_in_and_empty_status_clears_it(self):
        stand_in = self.start(os.path.join(STUBS, "discord_stand_in.py"), stdout=subprocess.PIPE,
                              encoding="utf-8")
        lines = queue.Queue()
        threading.Thread(target=lambda: [lines.put(line) for line in stand_in.stdout], daemon=True).start()
        socket_file = os.path.join(self.folder, "run", "discord-ipc-0")
        for _ in range(50):
            if os.path.exists(socket_file):
                break
            time.sleep(0.1)

        self.write_status({"details": "Song", "state": "Artist", "large_image": "spotify",
                           "small_image": "play", "start": 1700000000, "end": 1700000200,
                           "buttons": [{"label": "Слушать", "url": "https://example.org/track"}]})
        self.start("discord_rpc.py", cwd=self.script_dir)

        activity = json.loads(lines.get(timeout=10))
        self.assertEqual("Song", activity["details"])
        self.assertEqual("Artist", activity["state"])
        self.assertEqual({"start": 1700000000, "end": 1700000200}, activity["timestamps"])
        self.assertEqual({"large_image": "spotify", "small_image": "play"}, activity["assets"])
        self.assertEqual("Слушать", activity["buttons"][0]["label"])

        self.write_status({})
        self.assertIsNone(json.loads(lines.get(timeout=10)))

    def test_without_discord_the_error_is_logged_and_the_script_ends(self):
        script = self.start("discord_rpc.py", cwd=self.script_dir)
        self.assertNotEqual(0, script.wait(timeout=10))

        with open(os.path.join(self.script_dir, "status_log.txt"), encoding="utf-8") as log_file:
            lines = log_file.read().splitlines()
        self.assertEqual(1, len(lines))
        self.assertRegex(lines[0], r"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] ERROR: ")


if __name__ == "__main__":
    unittest.main()

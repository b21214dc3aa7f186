"""Passes the status that SpotifyDiscordRPC writes to spotify_status.json on to the Discord
desktop client as Rich Presence; started by the program from the executable's folder.

The Discord application id comes from the environment variable DISCORD_CLIENT_ID. Each result
and each error goes as one line into status_log.txt beside this script, which the window shows.
"""
import json
import os
import time
from datetime import datetime

from pypresence import Presence

LOG_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "status_log.txt")
STATUS_FILE = os.path.join(os.environ.get("APPDATA", ""), "SpotifyDiscordRPC", "spotify_status.json")


def log(message):
    """Appends one line in the format of FileStatusPublisher's log."""
    with open(LOG_FILE, "a", encoding="utf-8") as log_file:
        log_file.write(f"[{datetime.now():%Y-%m-%d %H:%M:%S}] {message}\n")


def read_status():
    """The status as a dict; a missing file counts as {}."""
    try:
        with open(STATUS_FILE, encoding="utf-8") as status_file:
            return json.load(status_file)
    except FileNotFoundError:
        return {}


def main():
    try:
        rpc = Presence(os.environ["DISCORD_CLIENT_ID"])
        rpc.connect()
    except Exception as error:
        log(f"ERROR: Discord недоступен: {type(error).__name__} - {error}")
        return 1
    log("Подключено к Discord")

    last = None
    while True:
        try:
            data = read_status()
            # Only a changed status is sent; after an error the same status is tried again.
            if data != last:
                if data:
                    rpc.update(**data)
                    log(f"Статус Discord обновлён: {data.get('details')}")
                else:
                    rpc.clear()
                    log("Статус Discord очищен")
                last = data
        except Exception as error:
            log(f"ERROR: {type(error).__name__} - {error}")
        time.sleep(1)


if __name__ == "__main__":
    raise SystemExit(main())

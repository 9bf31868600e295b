#!/usr/bin/env python3
"""Stand-in for a Numato USB relay module (signal driver numato-relay).

Opens a pseudo-terminal, prints its path, and answers the module's ASCII commands on it:
`ver`, `relay on N`, `relay off N`, `relay read N`, each ended by CR. Like the module it echoes
every command and ends every answer with its `>` prompt; it keeps each relay's state and prints
every switch. Usage: python3 stubs/numato_relay.py [RELAYS]   (default 8 relays)
"""
import os
import sys
import tty

RELAYS = int(sys.argv[1]) if len(sys.argv) > 1 else 8
INDEX = "0123456789ABCDEFGHIJKLMNOPQRSTUV"[:RELAYS]


def answer(command, relays):
    words = command.split()
    if words == ["ver"]:
        return "00000008"
    if len(words) == 3 and words[0] == "relay" and words[2] in INDEX:
        relay = INDEX.index(words[2])
        if words[1] in ("on", "off"):
            relays[relay] = words[1] == "on"
            print(f"relay {relay} {words[1]}", flush=True)
            return None
        if words[1] == "read":
            return "on" if relays[relay] else "off"
    return ""


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    relays = [False] * RELAYS
    pending = b""
    while True:
        pending += os.read(master, 256)
        while b"\r" in pending:
            line, pending = pending.split(b"\r", 1)
            command = line.decode("ascii", "replace").strip()
            reply = answer(command, relays)
            body = "" if reply is None else reply + "\n\r"
            os.write(master, f"{command}\n\r{body}>".encode("ascii"))


if __name__ == "__main__":
    main()

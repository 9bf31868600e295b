#!/usr/bin/env python3
"""Stand-in for the Eldat RCD22 Easywave receiver (trigger driver eldat-rcd22).

Opens a pseudo-terminal and prints its path. Like the receiver it sends an alive telegram
(A5 04 1B 00 0A 0D) every 2 s, and for each line `SERIAL BUTTON` read on standard input a
transmitter telegram A5 08 30 00 S2 S1 S0 BB 0A 0D: serial as six hex digits, button 0 to 3.
Usage: python3 stubs/rcd22_receiver.py, then type e.g. `A1B2C3 2`.
"""
import os
import sys
import threading
import time
import tty

ALIVE = bytes([0xA5, 0x04, 0x1B, 0x00, 0x0A, 0x0D])


def send(master, telegram):
    try:
        os.write(master, telegram)
    except BlockingIOError:
        pass  # nobody reads the port yet and its buffer is full: the telegram is lost, as on the air


def alive(master):
    while True:
        send(master, ALIVE)
        time.sleep(2)


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    os.set_blocking(master, False)
    print(os.ttyname(slave), flush=True)
    threading.Thread(target=alive, args=(master,), daemon=True).start()
    for line in sys.stdin:
        words = line.split()
        if len(words) != 2 or len(words[0]) != 6:
            print(f"expected SERIAL BUTTON, e.g. A1B2C3 2, not {line.strip()!r}", flush=True)
            continue
        try:
            serial, button = bytes.fromhex(words[0]), int(words[1])
        except ValueError:
            print(f"expected six hex digits and a number, not {line.strip()!r}", flush=True)
            continue
        telegram = bytes([0xA5, 0x08, 0x30, 0x00]) + serial + bytes([button & 0xFF, 0x0A, 0x0D])
        send(master, telegram)
        print("sent " + telegram.hex(" ").upper(), flush=True)


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Stand-in for a hand scanner speaking SSI over USB CDC (command input driver zebra-ssi-cdc).

Opens a pseudo-terminal and prints its path. It answers REQUEST_REVISION (A3) with REPLY_REVISION
(A4) carrying a firmware text, and BEEP (E6), LED on/off (E7/E8) and SCAN_ENABLE (E9) with ACK (D0);
each line read on standard input goes out as a scan ended by CR LF.
Usage: python3 stubs/ssi_scanner.py, then type e.g. `CLOSE`.
"""
import os
import sys
import threading
import tty

FIRMWARE = b"PAAGVS00-001-R00"
NAMES = {0xA3: "REQUEST_REVISION", 0xE6: "BEEP", 0xE7: "LED_ON", 0xE8: "LED_OFF", 0xE9: "SCAN_ENABLE"}


def frame(opcode, data=b""):
    """Length, opcode, source (0, the decoder), status, data, then the two's complement checksum."""
    body = bytes([4 + len(data), opcode, 0x00, 0x00]) + data
    checksum = (0x10000 - sum(body)) & 0xFFFF
    return body + checksum.to_bytes(2, "big")


def answer(master):
    pending = b""
    while True:
        pending += os.read(master, 256)
        while len(pending) >= 6 and len(pending) >= pending[0] + 2:
            length = pending[0]
            request, pending = pending[:length + 2], pending[length + 2:]
            if length < 4 or (sum(request[:length]) + int.from_bytes(request[length:], "big")) & 0xFFFF:
                pending = request[1:] + pending  # not a frame: skip a byte and look again
                continue
            opcode = request[1]
            print(f"{NAMES.get(opcode, hex(opcode))} {request[4:length].hex(' ')}".rstrip(), flush=True)
            if opcode == 0xA3:
                os.write(master, frame(0xA4, FIRMWARE))
            elif opcode in (0xE6, 0xE7, 0xE8, 0xE9):
                os.write(master, frame(0xD0))


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    threading.Thread(target=answer, args=(master,), daemon=True).start()
    for line in sys.stdin:
        scan = line.rstrip("\r\n")
        if scan:
            os.write(master, scan.encode("latin-1") + b"\r\n")


if __name__ == "__main__":
    main()

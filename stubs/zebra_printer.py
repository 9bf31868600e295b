#!/usr/bin/env python3
"""Stand-in for the label printer on raw ZPL over TCP (printer driver zebra-tcp).

Listens on 127.0.0.1 at the port it is given and prints, as its first line, the folder it writes
to: each label it receives, ^XA to ^XZ, becomes a file label-NNNN.zpl there. It answers ~HS with
the three host status strings, each between STX and ETX; in the first, field 2 is paper out and
field 3 paused, in the second, field 3 is head open. Typed on its standard input, `paper-out`,
`pause` and `head-open` set those flags and `ok` clears them.
Usage: python3 stubs/zebra_printer.py PORT
"""
import socketserver
import sys
import tempfile
import threading
from pathlib import Path

FOLDER = Path(tempfile.mkdtemp(prefix="zebra-printer-"))
flags = {"paper-out": 0, "pause": 0, "head-open": 0}
printed = [0]
lock = threading.Lock()


def host_status():
    first = f"030,{flags['paper-out']},{flags['pause']},1218,000,0,0,0,000,0,0,0"
    second = f"000,0,{flags['head-open']},0,0,2,6,0,00000000,1,000"
    third = "1234,0"
    return "".join(f"\x02{part}\x03\r\n" for part in (first, second, third)).encode("ascii")


class Printer(socketserver.BaseRequestHandler):
    def handle(self):
        pending = b""
        while chunk := self.request.recv(4096):
            pending += chunk
            while b"~HS" in pending:
                pending = pending.replace(b"~HS", b"", 1)
                with lock:
                    self.request.sendall(host_status())
                print("~HS answered", flush=True)
            while b"^XA" in pending and b"^XZ" in pending[pending.index(b"^XA"):]:
                start = pending.index(b"^XA")
                end = pending.index(b"^XZ", start) + 3
                with lock:
                    printed[0] += 1
                    path = FOLDER / f"label-{printed[0]:04d}.zpl"
                path.write_bytes(pending[start:end])
                print(f"label written to {path}", flush=True)
                pending = pending[end:]


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True  # a restarted stand-in takes its port again at once
    daemon_threads = True


def main():
    port = int(sys.argv[1])
    print(FOLDER, flush=True)
    server = Server(("127.0.0.1", port), Printer)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    for line in sys.stdin:
        word = line.strip()
        with lock:
            if word == "ok":
                flags.update({flag: 0 for flag in flags})
            elif word in flags:
                flags[word] = 1
            else:
                print(f"expected paper-out, pause, head-open or ok, not {word!r}", flush=True)
                continue
        print(f"flags {flags}", flush=True)


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Stand-in for the weighing indicator behind its TCP module (scale driver dini-tcp).

Listens on 127.0.0.1 at the port it is given and answers commands, each one line ended by CR LF,
with one line ended by CR LF: REXT with the reading, `ST,GS,412.5,kg`, or while a tare is set
`ST,NT,380.0,PT,32.5,kg`; PID with the same and, when stable, an alibi reference numbered from
00001-000001; CLEAR clears the tare and answers OK. An address in front of a command is ignored.
Each line typed on its standard input sets the gross on the platform: `412.5` (stable),
`412.5 US` (moving), `412.5 OL` (overload); `tare 32.5` sets the indicator's tare.
Usage: python3 stubs/dini_indicator.py PORT
"""
import socketserver
import sys
import threading

state = {"gross": 0.0, "status": "ST", "tare": 0.0, "stored": 0}
lock = threading.Lock()


def reading():
    if state["tare"]:
        net = state["gross"] - state["tare"]
        return f"{state['status']},NT,{net:.1f},PT,{state['tare']:.1f},kg"
    return f"{state['status']},GS,{state['gross']:.1f},kg"


def answer(command):
    with lock:
        if command.endswith("REXT"):
            return reading()
        if command.endswith("PID"):
            if state["status"] != "ST":
                return reading()
            state["stored"] += 1
            return f"{reading()},00001-{state['stored']:06d}"
        if command.endswith("CLEAR"):
            state["tare"] = 0.0
            return "OK"
    return "ERR"


class Indicator(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            command = line.decode("ascii", "replace").strip()
            reply = answer(command)
            print(f"{command} -> {reply}", flush=True)
            self.wfile.write((reply + "\r\n").encode("ascii"))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True  # a restarted stand-in takes its port again at once
    daemon_threads = True


def main():
    port = int(sys.argv[1])
    server = Server(("127.0.0.1", port), Indicator)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    print(f"indicator on 127.0.0.1:{port}", flush=True)
    for line in sys.stdin:
        words = line.split()
        try:
            with lock:
                if len(words) == 2 and words[0] == "tare":
                    state["tare"] = float(words[1])
                elif len(words) in (1, 2) and (len(words) == 1 or words[1] in ("ST", "US", "OL")):
                    state["gross"] = float(words[0])
                    state["status"] = words[1] if len(words) == 2 else "ST"
                else:
                    raise ValueError
            print(f"now {reading()}", flush=True)
        except ValueError:
            print(f"expected e.g. 412.5, 412.5 US, 412.5 OL or tare 32.5, not {line.strip()!r}", flush=True)


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Stand-in for the HF wattmeter (the device) for local runs and tests.

It computes every frame from its state, in the format of Program.Fixture, about 15 a second,
and obeys the switch and channel commands the client sends.

  LAN:    python3 stubs/wattmeter.py --lan 8888
          (listens on 127.0.0.1 only, one client at a time, streams after "<<<<<<<<<<")
  Serial: socat pty,raw,echo=0,link=COM16 EXEC:'python3 stubs/wattmeter.py --serial'
          (speaks on stdin/stdout, streams after the start command "A"; run socat in the folder
          the program starts from, and preload ptyshim.so into Mono, see stubs/ptyshim.c)

Options: --pep WATTS --swr RATIO --band METRES --tx SECONDS --rx SECONDS (a repeating cycle of
TX then RX; B keeps the last PEP for the first second of RX). Standard library only.
"""
import argparse, os, signal, socket, sys, threading, time

SWITCH_CODES = {1: 100, 2: 110, 3: 101, 4: 111}  # position -> code decoded by DisplayState.SwitchPosition
SWITCH_A, SWITCH_B = "qwjk", "gtrz"              # letters for positions 1-4 of switch A and B
FIELDS = "ABCDEFGHILMN"
DECIMALS = {"A": 0, "H": 0, "I": 0, "M": 0}      # all other fields carry two decimals
RAMP = 0.5                                       # seconds for power to rise at the start of TX
HOLD = 1.0                                       # seconds B keeps the last PEP into RX
FRAME_PERIOD = 1 / 15


class Meter:
    def __init__(self, opts):
        self.opts, self.start = opts, time.monotonic()
        self.switch_a, self.switch_b, self.channel, self.last_pep = 1, 1, 1, 0.0

    def command(self, letter):
        if letter in SWITCH_A: self.switch_a = SWITCH_A.index(letter) + 1
        elif letter in SWITCH_B: self.switch_b = SWITCH_B.index(letter) + 1
        elif letter == "s": self.channel = 2
        elif letter == "o": self.channel = 1

    def values(self):
        o = self.opts
        phase = (time.monotonic() - self.start) % (o.tx + o.rx)
        power = o.pep * min(1.0, phase / RAMP) if phase < o.tx else 0.0
        if power > 0: self.last_pep = power  # early in RX the peak reading keeps the last PEP
        elif phase >= o.tx + HOLD: self.last_pep = 0.0
        return {"A": o.band, "B": self.last_pep, "C": o.swr if power > 0 else 1.0, "D": power,
                "E": 0, "F": 0, "G": 0, "H": SWITCH_CODES[self.switch_a], "I": SWITCH_CODES[self.switch_b],
                "L": 0, "M": 1 if self.channel == 1 else 10, "N": 0.8 * power}

    def frame(self):
        v = self.values()
        return "".join("%s %.*fV " % (k, DECIMALS.get(k, 2), v[k]) for k in FIELDS) + "\r\n"


def serve(meter, read, write, start_token, idle=b""):
    """Reads commands on a thread; streams frames once start_token arrives, until EOF or error.
    Until then it writes `idle` every 100 ms."""
    started, done = threading.Event(), threading.Event()

    def reader():
        tail = ""
        try:
            while True:
                data = read()
                if not data: break
                for ch in data.decode("ascii", "replace"):
                    tail = (tail + ch)[-len(start_token):]
                    if tail == start_token: started.set()
                    meter.command(ch)
        except OSError:
            pass
        done.set()

    threading.Thread(target=reader, daemon=True).start()
    while not started.wait(0.1):
        if done.is_set(): return
        if idle: write(idle)
    deadline = time.monotonic()
    while not done.is_set():
        try: write(meter.frame().encode("ascii"))
        except OSError: return
        deadline += FRAME_PERIOD
        time.sleep(max(0.0, deadline - time.monotonic()))


def run_lan(meter, port):
    with socket.socket(socket.AF_INET, socket.SOCK_STREAM) as server:
        server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        server.bind(("127.0.0.1", port))
        server.listen(1)
        print("wattmeter stand-in on 127.0.0.1:%d" % server.getsockname()[1], file=sys.stderr, flush=True)
        while True:
            conn, _ = server.accept()
            with conn:
                serve(meter, lambda: conn.recv(256), conn.sendall, "<" * 10)
                try: conn.shutdown(socket.SHUT_RDWR)
                except OSError: pass


def run_serial(meter):
    def write(data):
        while data: data = data[os.write(1, data):]
    # An empty line keeps the port from staying silent before "A": Mono's SerialPort.ReadExisting
    # throws a timeout on a silent port, where a Windows serial driver returns nothing.
    serve(meter, lambda: os.read(0, 256), write, "A", b"\r\n")


def main():
    p = argparse.ArgumentParser(description="Stand-in for the HF wattmeter.")
    mode = p.add_mutually_exclusive_group(required=True)
    mode.add_argument("--lan", type=int, metavar="PORT", help="listen on 127.0.0.1:PORT")
    mode.add_argument("--serial", action="store_true", help="speak on stdin/stdout (for socat EXEC)")
    p.add_argument("--pep", type=float, default=50.0, help="PEP watts in TX (default 50)")
    p.add_argument("--swr", type=float, default=1.3, help="SWR in TX, at least 1 (default 1.3)")
    p.add_argument("--band", type=int, default=40, help="band in metres (default 40)")
    p.add_argument("--tx", type=float, default=4.0, help="seconds of TX per cycle (default 4)")
    p.add_argument("--rx", type=float, default=5.0, help="seconds of RX per cycle (default 5)")
    o = p.parse_args()
    if o.swr < 1 or o.pep < 0 or o.tx <= 0 or o.rx < 0 or o.band < 0:
        p.error("need --swr >= 1, --pep >= 0, --tx > 0, --rx >= 0, --band >= 0")
    for sig in (signal.SIGTERM, signal.SIGINT):
        signal.signal(sig, lambda *_: sys.exit(0))
    meter = Meter(o)
    if o.serial: run_serial(meter)
    else: run_lan(meter, o.lan)


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Stand-in for the battery analyzer device; it is not the device's firmware.

BCReport talks to it as to the analyzer on a serial port: socat joins this program's stdin and
stdout to a pseudo-terminal linked at a /dev name that contains "COM" (see README.md). It loads
its state from a plain-text data file (analyzer-bc8000.txt is the example), answers each command
that BCReport sends, and keeps in memory what the set commands change. Every reply ends with a
bell; the set commands answer "k\\r\\n\\a" when they are done.

Usage: analyzer.py <data file>
"""
import datetime
import os
import sys
import time

CLOCK_FORMAT = "%m%d%y%H%M%S"   # the "tparkyMMDDYYhhmmss" that BCReport sends


def load(path):
    state = {"samples": [], "ddr": [], "ddr_after": "", "ddr_base": "256", "refuse_clock_set": "0", "count": ""}
    with open(path) as data:
        for line in data:
            key, _, value = line.split("#")[0].partition("=")
            key, value = key.strip(), value.strip()
            if key == "samples":
                state["samples"] += [int(v) for v in value.split()]
            elif key == "ddr":
                state["ddr"].append([float(v) for v in value.split(",")])
            elif key:
                state[key] = value
    return state


def ddr_memory(state):
    """The DDR memory: two BCD times (YYMMDDWWHHMMSS) at 0x0044 and 0x004C, then from the base
    address one 8-byte record each: A5, flag, time stamp, volts x100, amps x100, low byte first."""
    memory = bytearray(0x10000)
    memory[0x44:0x4B] = bytes.fromhex(state["ddr_start"])
    memory[0x4C:0x53] = bytes.fromhex(state["ddr_end"])
    at = int(state["ddr_base"])
    for flag, stamp, volts, amps in state["ddr"]:
        memory[at:at + 8] = bytes([0xA5, int(flag)]) + b"".join(
            int(round(v)).to_bytes(2, "little") for v in (stamp, volts * 100, amps * 100))
        at += 8
    after = bytes.fromhex(state["ddr_after"])
    memory[at:at + len(after)] = after
    return memory


class Analyzer:
    def __init__(self, state):
        self.state = state
        self.clock_set_at = time.time()
        self.next_sample = 0

    def clock(self):
        try:
            then = datetime.datetime.strptime(self.state["clock"], CLOCK_FORMAT)
        except ValueError:      # all zeros ("Set Time to 0's") is kept as it was set
            return self.state["clock"]
        return (then + datetime.timedelta(seconds=time.time() - self.clock_set_at)).strftime(CLOCK_FORMAT)

    def answer(self, command):
        s = self.state
        if command == "":
            return ""
        if command == "?cofko":
            return "BCFind,%s %s,%s,%s" % (s["model"], s["version"], s["mode"], s["options"])
        if command == "r0":
            return s["serial"] + "," + s["record"]
        if command.startswith("tparky") and len(command) == 18:
            if s["refuse_clock_set"] == "1":
                return "?"
            s["clock"], self.clock_set_at = command[6:], time.time()
            return "k"
        if command == "T":
            return self.clock()
        if command.startswith("sparky") and len(command) == 12:
            s["serial"] = command[6:]
            return "k"
        if command.startswith("zparky") and len(command) == 8:
            s["clock_calibration"] = command[6:]
            return "k"
        if command == "Z":
            return s["clock_calibration"]
        if command == "d":
            self.next_sample = 0
            return s["count"] or str(len(s["samples"]))
        if command == "D":
            block = s["samples"][self.next_sample:self.next_sample + 16]
            self.next_sample += len(block)
            return "".join("%04X" % v for v in block)
        if command == "e":
            return s["extended"]
        if command == "Q?":
            return "%s,%d,8,%s" % (s["ddr_version"], len(s["ddr"]) - 1, s["ddr_base"])
        if command.startswith("QR") and len(command) == 12:
            address, length, block = int(command[2:6], 16), int(command[6:10], 16), int(command[10:12], 16)
            data = ddr_memory(s)[address:address + length]
            return "".join(data[i:i + block].hex().upper() + "\r\n" for i in range(0, len(data), block))[:-2]
        return "?"


def main():
    analyzer = Analyzer(load(sys.argv[1]))
    command = b""
    while True:
        c = os.read(0, 1)
        if not c:
            return
        if c == b"\r":
            reply = analyzer.answer(command.decode("latin-1").strip())
            os.write(1, (reply + "\r\n\a").encode("latin-1"))
            command = b""
        elif c != b"\n":
            command += c


if __name__ == "__main__":
    main()

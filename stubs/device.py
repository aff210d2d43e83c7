#!/usr/bin/env python3
"""Stand-in for one robot controller, for trying and testing the updater without hardware;
not the real device. It answers, on a pseudo-terminal, what src/Firmwares.cs sends.

    python3 stubs/device.py PORT MODEL VERSION [HWREV]

makes PORT a symlink to the pty's slave end and runs until it is killed. Text mode echoes
every byte; on "\\r" it answers `version` and `_firmware`. Firmware mode takes 6-byte commands
(address, length, opcode; see Firmwares.SendCommand) on a 128 KiB store, all in memory."""
import os
import pty
import struct
import sys
import tty

OP_WRITE, OP_EXIT, OP_CHECKSUMS, OP_REBOOT = 0, 2, 3, 6  # enum Command in Firmwares.cs


def checksum(data):
    # the sum that src/CheckSummer.cs computes
    r, total = 55665, 0
    for b in data:
        cipher = b ^ (r >> 8)
        r = ((cipher + r) * 52845 + 22719) & 0xFFFF
        total = (total + cipher) & 0xFFFF
    return total


def main(port, model, version, hwrev=None):
    version = int(version)
    master, slave = pty.openpty()
    tty.setraw(slave)  # the slave stays open here, so the program may close and reopen it
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)

    def read(n):
        data = b""
        while len(data) < n:
            data += os.read(master, n - len(data))
        return data

    store = bytearray(128 * 1024)  # never written: length 0, no stored version
    line, firmware = b"", False
    while True:
        if not firmware:
            c = read(1)
            os.write(master, c)
            if c != b"\r":
                line += c
                continue
            if line == b"version":
                os.write(master, ("Version %s %d%s\r" % (model, version, " " + hwrev if hwrev else "")).encode())
            elif line == b"_firmware":
                os.write(master, b"Entering firmware mode\r")
                firmware = True
            line = b""
            continue
        addr, length, op = struct.unpack(">IBB", read(6))
        if op == OP_WRITE:
            store[addr:addr + length] = read(length)
            os.write(master, b">\x01\x01")
        elif op == OP_CHECKSUMS:
            size = int.from_bytes(store[3:7], "big")
            os.write(master, b">" + struct.pack(">I2sHBB", size, bytes(store[7:9]), checksum(store[9:size]), version, store[2]))
        elif op == OP_EXIT:
            firmware = False
        elif op == OP_REBOOT:
            version = store[2]
            os.write(master, b"Reprogramming\rRebooting into v%d\r" % version)
            firmware = False


if __name__ == "__main__":
    main(*sys.argv[1:])

#!/usr/bin/env python3
"""Stand-in for the datalogger device (the hardware on the other end of the serial line).

Opens a pseudo-terminal as the line and prints the path of its slave side. It keeps the inputs of
the last 102-byte data frame it receives (01 06 00 00 00 60, then 96 bytes) and answers each
request 01 03 00 00 00 5F with a 101-byte frame of them: 01 03 00 5F, 64 digital bytes, 16 analog
bytes, the first 15 fast bytes, AA CC.
"""
import os
import tty

REQUEST = bytes.fromhex("01030000005F")
DATA = bytes.fromhex("010600000060")

master, slave = os.openpty()
tty.setraw(slave)  # the slave stays open here, so bytes written while nobody reads wait for the next open
print(os.ttyname(slave), flush=True)

inputs = bytes(96)
pending = b""
while True:
    pending += os.read(master, 4096)
    while len(pending) >= 6:
        if pending.startswith(DATA):
            if len(pending) < 102:
                break
            inputs, pending = pending[6:102], pending[102:]
        elif pending.startswith(REQUEST):
            os.write(master, b"\x01\x03\x00\x5f" + inputs[:95] + b"\xaa\xcc")
            pending = pending[6:]
        else:
            pending = pending[1:]

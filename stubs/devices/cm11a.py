"""Stand-in for an X10 CM11A power-line interface on its serial line, as Cm11aController (008)
speaks to it: a 2-byte frame (header, address or function) is answered with its checksum; the
PC's 0x00 is answered 0x55 (sent on the power line). Stdin 'A2 ON' (a wall switch on the line)
polls the PC with 0x5A; its 0xC3 is answered with the received buffer [count, header, address,
function]. Usage: cm11a.py PORTLINK"""
import sys
from standin import serve

HOUSE = [6, 14, 2, 10, 1, 9, 5, 13, 7, 15, 3, 11, 0, 8, 4, 12]   # A..P, units 1..16 likewise
FUNCS = {'ON': 2, 'OFF': 3}
queued = []


def split(buf):
    n = 1 if buf[:1] in (b'\x00', b'\xc3') else 2
    return (buf[:n], buf[n:]) if len(buf) >= n else (None, buf)


def answer(f):
    if f == b'\x00':
        return b'\x55'
    if f == b'\xc3':
        return bytes([len(queued) + 1, 0b10] + [queued.pop(0) for _ in range(len(queued))])
    return bytes([sum(f) & 0xFF])


def event(w):
    house = HOUSE[ord(w[0][0]) - ord('A')]
    queued.extend([house << 4 | HOUSE[int(w[0][1:]) - 1], house << 4 | FUNCS[w[1]]])
    return b'\x5a'


serve(sys.argv[1], split, answer, event)

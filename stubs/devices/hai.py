"""Stand-in for an HAI RC-series communicating thermostat on its serial line, as
HaiRcsThermoManager (007) speaks to it: binary frames [address][length<<4 | type][data][sum].
POLL (type 0) [start, count] answers GET_REGS (2) with those registers; SET_REGS (1)
[start, values] stores them and answers ACK (0); POLL_GRP1 (2) answers GET_GRP1 (3) with the
registers from 0x3B (cool and heat set points, mode, fan, hold, temperature), in the thermostat's
units (half degrees C above -40: degrees F = value * 0.9 - 40). A line 'mute' on stdin stops the
answers (a thermostat that is off), any other line starts them again. Usage: hai.py PORTLINK"""
import sys
from standin import serve

regs = bytearray(74)
regs[0x3B:0x41] = bytes([129, 120, 1, 0, 0, 122])   # cool 76 F, heat 68 F, HEAT, fan AUTO, no hold, 70 F
muted = [False]


def split(buf):
    n = 3 + (buf[1] >> 4) if len(buf) > 1 else 99
    return (buf[:n], buf[n:]) if len(buf) >= n else (None, buf)


def frame(addr, kind, data=b''):
    f = bytes([addr, len(data) << 4 | kind]) + data
    return f + bytes([sum(f) & 0xFF])


def answer(f):
    addr, kind, d = f[0], f[1] & 0xF, f[2:-1]
    if muted[0]:
        return b''
    if kind == 0:
        return frame(addr, 2, bytes([d[0]]) + regs[d[0]:d[0] + d[1]])
    if kind == 1:
        regs[d[0]:d[0] + len(d) - 1] = d[1:]
        return frame(addr, 0)
    return frame(addr, 3, regs[0x3B:0x41])


def event(words):
    muted[0] = words == ['mute']
    return b''


serve(sys.argv[1], split, answer, event)

"""Stand-in for an Ademco alarm panel's serial interface, as AdemcoManager (001) speaks to it:
frames 'LL tt data 00 CC CR LF' (LL the frame length in hex, CC the two's-complement sum). Every
frame is acknowledged with OK; 'as', 'zs', 'zp' are answered with the partition, zone status and
zone partition reports; 'aa', 'ah', 'ad' + a 6-digit code arm away, arm stay or disarm partition 1
when the code is the panel's (argv[2]) and are notified with NQ. Stdin 'alarm N' / 'restore N'
notify an alarm on zone N and its restore. Usage: ademco.py PORTLINK CODE"""
import sys
from standin import serve, lines

parts = ['D'] + ['N'] * 7
zones = ['0'] * 96


def frame(body):
    s = '%02X%s00' % (len(body) + 6, body)
    return (s + '%02X\r\n' % (-sum(s.encode()) & 0xFF)).encode()


def answer(f):
    s = f.decode()[2:-6]
    out = frame('OK')
    if s == 'as':
        out += frame('AS' + ''.join(parts))
    elif s == 'zs':
        out += frame('ZS' + ''.join(zones))
    elif s == 'zp':
        out += frame('ZP' + '1' * 96)
    elif s[:1] == 'a' and s[2:] == sys.argv[2].rjust(6, '0'):
        parts[0] = {'a': 'A', 'h': 'H', 'd': 'D'}[s[1]]
        out += frame('NQ%s01' % {'a': '18', 'h': '15', 'd': '16'}[s[1]])
    return out


def event(w):
    n = int(w[1])
    zones[n] = '5' if w[0] == 'alarm' else '0'
    return frame('NQ%s%02d' % ('00' if w[0] == 'alarm' else '0E', n))


serve(sys.argv[1], lines(b'\n'), answer, event)

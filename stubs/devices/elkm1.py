"""Stand-in for an Elk M1 panel's Ethernet interface (TCP), as ElkM1Manager (005) speaks to it:
requests 'LL tt data 00 CC CR', reports 'LL TT data 00 CC CR LF' (LL the length after itself, CC
the two's-complement sum). Answers zd/zp/zs/as/sd/rw with its zone definition, partition and
status reports, area status, names and clock; 'a' + level + area + 6-digit code arms or disarms
the area when the code is the panel's (argv[2]) and reports AS. Zones 1-4 are defined, the rest
disabled. Stdin 'violate N' / 'normal N' reports zone N (ZC). Usage: elkm1.py PORT CODE"""
import sys
from standin import serve, lines

arm, up, alarm = ['0'] * 8, ['1'] * 8, ['0'] * 8
zones = ['2'] * 4 + ['0'] * 204


def frame(body):
    s = '%02X%s00' % (len(body) + 4, body)
    return (s + '%02X\r\n' % (-sum(s.encode()) & 0xFF)).encode()


def area_status():
    return frame('AS' + ''.join(arm + up + alarm))


def answer(f):
    s = f.decode()[2:-5]
    t, d = s[:2], s[2:]
    if t == 'zd':
        return frame('ZD' + '1111' + '0' * 204)
    if t == 'zp':
        return frame('ZP' + '1' * 208)
    if t == 'zs':
        return frame('ZS' + ''.join(zones))
    if t == 'as':
        return area_status()
    if t == 'sd':
        return frame('SD' + d + ('Area ' if d[:2] == '01' else 'Zone ') + str(int(d[2:])).ljust(11))
    if t == 'rw':
        return frame('RR' + d + '000')
    if t[0] == 'a' and d[1:] == sys.argv[2].rjust(6, '0'):
        n = int(d[0]) - 1
        arm[n], up[n] = t[1], '3' if t[1] != '0' else '1'
        return area_status()
    return b''


def event(w):
    n = int(w[1])
    zones[n - 1] = '9' if w[0] == 'violate' else '2'
    return frame('ZC%03d%s' % (n, zones[n - 1]))


serve(sys.argv[1], lines(b'\r'), answer, event)

"""Stand-in for a DSC panel's IT-100/PC5401 serial interface, as DscManager (004) speaks to it:
frames 'CCC data SS CR LF' (CCC the command number, SS the sum of the characters before it).
Every command is acknowledged with 500 CCC; 001 (status) reports partition 1 ready (650);
030/031/032/033 + partition arm it (652); 040 + partition + code disarms it when the code is the
panel's (argv[2]; 655, 650), else 670. Stdin 'alarm N' / 'restore N' reports zone N on partition
1 (601/602). Usage: dsc.py PORTLINK CODE"""
import sys
from standin import serve, lines


def frame(cmd, data=''):
    s = cmd + data
    return ('%s%02X\r\n' % (s, sum(s.encode()) & 0xFF)).encode()


def answer(f):
    s = f.decode()[:-4]
    cmd, d = s[:3], s[3:]
    out = frame('500', cmd)
    if cmd == '001':
        out += frame('650', '1')
    elif cmd in ('030', '031', '032', '033'):
        out += frame('652', d[0])
    elif cmd == '040':
        out += frame('655', d[0]) + frame('650', d[0]) if d[1:].startswith(sys.argv[2]) else frame('670')
    return out


def event(w):
    return frame('601' if w[0] == 'alarm' else '602', '1%03d' % int(w[1]))


serve(sys.argv[1], lines(b'\n'), answer, event)

"""Stand-in for a Rako RAV232 bridge's serial interface, as RakoManager (010) speaks to it: each
command ends with CR and is answered 'OK' and the '>' prompt; VER answers its version first.
Stdin 'status ROOM CHANNEL CODE' sends the bridge's status notice '<room:channel:code'.
Usage: rako.py PORTLINK"""
import sys
from standin import serve, lines


def answer(f):
    return (b'RAV232 V1.0' if f.strip() == b'VER' else b'') + b'\r\nOK\r\n>'


def event(w):
    return ('<%s:%s:%s\r\nOK\r\n>' % tuple(w[1:4])).encode()


serve(sys.argv[1], lines(b'\r'), answer, event)

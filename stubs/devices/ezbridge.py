"""Stand-in for an EZBridge (an INSTEON PLM on the LAN) with one INSTEON dimmer behind it, as
PowerLincNet and InsteonManager (008) speak to it over TCP: '<command>NAME <parameterN>0xHH</parameterN>
... </command>' in, '<Response>NAME <ParameterN>HH</ParameterN>...</Response>' out, the parameters
being the PLM's bytes. SndIns (02 62 id flags cmd1 cmd2) is echoed with the PLM's ACK (06), and then the
device at that id answers InsStdMsg (02 50 01 from to flags cmd1 cmd2: the frame InsteonManager
reads, from in bytes 3-5, cmd2 in 11) with its ACK: ON (11) takes
cmd2 as its level, OFF (13) goes to 0, a status request (19) reports its level in cmd2.
StLnk (02 64 code group) and CancelLnk (02 65) are echoed with ACK; stdin 'link ADDRESS' /
'unlink ADDRESS' (e.g. 44.55.66) sends the PLM's ALL-Link Complete (02 53 code group id cat subcat
firmware; code 01 linked, FF deleted) for that device.
Each command is printed as 'RX NAME hh hh ...'. Usage: ezbridge.py PORT"""
import re, sys
from standin import serve

PLM = [0x11, 0x22, 0x33]
level = [0]
LINKING = {'StLnk': 0x64, 'CancelLnk': 0x65}


def split(buf):
    i = buf.find(b'</command>')
    if i < 0:
        return None, buf
    cmd = buf[:i].decode()
    name = re.search(r'<command>\s*(\w+)', cmd).group(1)
    params = [int(v, 16) for v in re.findall(r'<parameter\d+>(\w+)</parameter\d+>', cmd)]
    return (name + ''.join(' %02x' % p for p in params)).encode(), buf[i + 10:]


def response(name, data):
    return ('<Response>%s%s</Response>\n' % (name, ''.join('<Parameter%d>%02X</Parameter%d>' % (i + 1, b, i + 1) for i, b in enumerate(data)))).encode()


def answer(f):
    w = f.decode().split()
    if w[0] == 'GetRevision':
        return b'<Response>GetRevision<Parameter1>Firmware 1.00</Parameter1></Response>\n'
    p = [int(x, 16) for x in w[1:]]
    if w[0] in LINKING:
        return response(w[0], [0x02, LINKING[w[0]]] + p + [0x06])
    if w[0] != 'SndIns':
        return b''
    cmd1, cmd2 = p[4], p[5]
    if cmd1 == 0x11:
        level[0] = cmd2
    elif cmd1 == 0x13:
        level[0] = 0
    return [response('SndIns', [0x02, 0x62] + p + [0x06]),
            response('InsStdMsg', [0x02, 0x50, 0x01] + p[:3] + PLM + [0x2B, cmd1, level[0]])]


def event(w):
    code = {'link': 0x01, 'unlink': 0xFF}[w[0]]
    return response('InsLnkSts', [0x02, 0x53, code, 0x01] + [int(x, 16) for x in w[1].split('.')] + [0x01, 0x20, 0x41])


serve(sys.argv[1], split, answer, event)

"""Shared part of the device stand-ins (not a device itself): the line to the adapter, either a
pseudo-terminal whose slave is linked under the name the adapter's port setting holds (serial), or
one TCP connection on 127.0.0.1 (network). Each frame the device receives is printed on stdout as
'RX <text>'; each line on stdin is an event at the device (a zone faults...), handed to its script."""
import os, pty, select, socket, sys, time, tty


def serve(where, split, answer, event=lambda line: b''):
    """where: a path (serial) or a port number (TCP). split(buf) -> (frame, rest) or (None, buf).
    answer(frame) -> bytes to send back, or a list of them, sent apart as the device sends them.
    event(stdin line) -> bytes to send."""
    if where.isdigit():
        srv = socket.socket()
        srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        srv.bind(('127.0.0.1', int(where)))
        srv.listen(1)
        print('READY', flush=True)
        conn = srv.accept()[0]
        fd, write = conn.fileno(), conn.sendall
    else:
        fd, slave = pty.openpty()
        tty.setraw(slave)
        if os.path.lexists(where):
            os.remove(where)
        os.symlink(os.ttyname(slave), where)
        write = lambda b: os.write(fd, b)
        print('READY', flush=True)
    buf = b''
    while True:
        r = select.select([fd, sys.stdin], [], [])[0]
        if sys.stdin in r:
            line = sys.stdin.readline()
            if not line:
                return
            write(event(line.split()))
        if fd in r:
            try:
                data = os.read(fd, 4096)
            except OSError:
                data = b''
            if not data:
                return
            buf += data
            while True:
                frame, buf = split(buf)
                if frame is None:
                    break
                print('RX', frame.decode('latin-1').strip() if frame.isascii() and frame[:1].isalnum() else frame.hex(), flush=True)
                out = answer(frame)
                for i, b in enumerate(out if isinstance(out, list) else [out]):
                    time.sleep(0.1 if i else 0)
                    write(b)


def lines(end):
    """split for protocols whose frames end with end."""
    def split(buf):
        i = buf.find(end)
        return (None, buf) if i < 0 else (buf[:i + len(end)], buf[i + len(end):])
    return split

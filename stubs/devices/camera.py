"""Stand-in for an IP camera's HTTP interface, as IpCameraDevice (002) uses it on 127.0.0.1: every
request needs Basic authorization as USER:PASS; the snapshot path answers the picture the camera
sees (the JPEG file given), the move, zoom and preset paths answer OK. Each request is printed as
'RX GET path'. Stdin 'motion STARTED|STOPPED PORT' sends the camera's motion notice to the server's
TCP port on 127.0.0.1. Usage: camera.py PORT USER:PASS SNAPSHOT-PATH JPEG-FILE"""
import base64, socket, sys, threading
from http.server import BaseHTTPRequestHandler, HTTPServer


class Camera(BaseHTTPRequestHandler):
    def do_GET(self):
        print('RX GET', self.path, flush=True)
        if self.headers['Authorization'] != 'Basic ' + base64.b64encode(sys.argv[2].encode()).decode():
            self.send_response(401)
            self.send_header('WWW-Authenticate', 'Basic realm="camera"')
            self.end_headers()
            return
        snap = self.path == sys.argv[3]
        body = open(sys.argv[4], 'rb').read() if snap else b'OK'
        self.send_response(200)
        self.send_header('Content-Type', 'image/jpeg' if snap else 'text/plain')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass


srv = HTTPServer(('127.0.0.1', int(sys.argv[1])), Camera)
print('READY', flush=True)
threading.Thread(target=srv.serve_forever, daemon=True).start()
for line in sys.stdin:
    w = line.split()
    with socket.create_connection(('127.0.0.1', int(w[2]))) as c:
        c.sendall(('camera|MOTION%s\r\n' % w[1]).encode())

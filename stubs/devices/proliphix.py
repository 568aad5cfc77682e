"""Stand-in for a Proliphix network thermostat's HTTP interface, as ProliphixThermoManager (009)
uses it on 127.0.0.1: POST /get with 'OIDx=&OIDy=' answers 'OIDx=v&OIDy=v'; POST /pdp sets the
OIDs given (set points in tenths of a degree F, 4.1.1 the HVAC mode 1 off 2 heat 3 cool 4 auto,
4.1.3 the fan mode) and answers them as set. Requests need Basic authorization as USER:PASS.
Each request is printed as 'RX /page body'. Usage: proliphix.py PORT USER:PASS"""
import base64, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

oids = {'4.1.1': '2', '4.1.2': '3', '4.1.3': '1', '4.1.4': '2', '4.1.5': '680', '4.1.6': '760',
        '4.1.9': '1', '4.3.2.1': '695', '2.5.1': '0', '2.5.2': '0'}


class Thermostat(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers['Content-Length'] or 0)).decode()
        print('RX', self.path, body, flush=True)
        if self.headers['Authorization'] != 'Basic ' + base64.b64encode(sys.argv[2].encode()).decode():
            self.send_response(401)
            self.send_header('WWW-Authenticate', 'Basic realm="thermostat"')
            self.end_headers()
            return
        asked = [kv.split('=', 1) for kv in body.split('&') if kv.startswith('OID')]
        for k, v in asked:
            if self.path == '/pdp' and k[3:] in oids:
                oids[k[3:]] = v
        out = '&'.join('%s=%s' % (k, oids.get(k[3:], '')) for k, v in asked).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def log_message(self, *a):
        pass


srv = HTTPServer(('127.0.0.1', int(sys.argv[1])), Thermostat)
print('READY', flush=True)
srv.serve_forever()

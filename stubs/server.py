#!/usr/bin/env python3
"""Stand-in for the forecast site (/local/) and IP geolocation (/json/), on 127.0.0.1 (see the README)."""
import html, ipaddress, json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlsplit

# Rows of CIDR, city, region code, latitude, longitude.
PLACES = [l.split('\t') for l in (Path(__file__).parent / 'places.tsv').read_text().splitlines() if l[:1] not in '#']


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == '/local/':
            place = ' '.join(f'{k}={query[k][0]}' for k in ('zip', 'loc', 'via') if k in query) or 'Select Location'
            return self.answer(200, f'<html><body><h1>Local forecast</h1><p>{html.escape(place)}</p></body></html>')
        address = ipaddress.ip_address(self.client_address[0])
        for cidr, city, region, lat, lon in PLACES:
            if url.path == '/json/' and address in ipaddress.ip_network(cidr):
                return self.answer(200, json.dumps(
                    {'city': city, 'region_code': region, 'latitude': float(lat), 'longitude': float(lon)}))
        self.answer(404, '{"error": "not found"}')

    def answer(self, status, body):
        self.send_response(status)
        self.end_headers()
        self.wfile.write(body.encode())


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if sys.argv[1:] else 8765), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the PelraVo web site and its release server, which can't be reached here.

Usage: python3 stubs/site.py PORT DOWNLOADS
Listens on 127.0.0.1:PORT as the shell's HTTPS_PROXY. CONNECT to www.pelravo.com:443 or
pelravo.com:443 is answered with TLS under its own certificate (made on first use, added to
Mono's trust store); any other host gets 502. The release endpoint and the installers are
computed from the DOWNLOADS folder; any other path is a plain page of the web app.
"""
import hashlib, html, json, os, re, ssl, subprocess, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOSTS = ('www.pelravo.com:443', 'pelravo.com:443')
INSTALLER = re.compile(r'^(?:pelravo|draritia)-setup-(\d+)\.(\d+)\.(\d+)-x64\.exe$')
SECTIONS = ['application', 'mes-reunions', 'bibliotheque', 'contact', 'profil']
AUTHORIZE = ('https://your_project_ref.supabase.co/auth/v1/authorize?provider=google'
             '&redirect_to=draritia-native%3A%2F%2Fauth-complete')


def certificate():
    folder = os.path.join(os.path.expanduser('~'), '.cache', 'pelravo-site')
    cert, key = os.path.join(folder, 'cert.pem'), os.path.join(folder, 'key.pem')
    if not os.path.exists(cert):
        os.makedirs(folder, exist_ok=True)
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', key,
                        '-out', cert, '-days', '365', '-subj', '/CN=www.pelravo.com', '-addext',
                        'subjectAltName=DNS:www.pelravo.com,DNS:pelravo.com'],
                       check=True, capture_output=True)
    subprocess.run(['cert-sync', '--user', cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


def installers(downloads):
    found = []
    for name in os.listdir(downloads):
        match = INSTALLER.match(name)
        if match:
            found.append((tuple(int(part) for part in match.groups()), name))
    return sorted(found)


def read(path):
    with open(path, 'rb') as source:
        return source.read()


class Site(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_CONNECT(self):
        if self.path not in HOSTS:
            self.send_error(502)
            return
        self.send_response(200, 'Connection Established')
        self.end_headers()
        # The same connection now carries the HTTPS requests of the tunnel.
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb')
        self.close_connection = False

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        downloads = self.server.downloads
        if path == '/api/windows/release':
            found = installers(downloads)
            if not found:
                self.reply(204, b'', 'application/json')
                return
            version, name = found[-1]
            data = read(os.path.join(downloads, name))
            release = {
                'versionName': '.'.join(map(str, version)),
                'url': 'https://www.pelravo.com/downloads/windows/' + name,
                'sha256': hashlib.sha256(data).hexdigest(),
                'bytes': len(data),
                'publishedVersions': ['.'.join(map(str, v)) for v, _ in found],
            }
            if os.path.exists(os.path.join(downloads, 'minimum')):
                release['minimumSupportedVersion'] = read(os.path.join(downloads, 'minimum')).decode().strip()
            if os.path.exists(os.path.join(downloads, 'notes.txt')):
                release['releaseNotes'] = read(os.path.join(downloads, 'notes.txt')).decode().splitlines()
            self.reply(200, json.dumps(release).encode(), 'application/json')
        elif path.startswith('/downloads/windows/'):
            name = os.path.basename(path)
            if not os.path.isfile(os.path.join(downloads, name)):
                self.reply(404, b'', 'text/plain')
            else:
                self.reply(200, read(os.path.join(downloads, name)), 'application/octet-stream')
        else:
            self.reply(200, page(path).encode(), 'text/html; charset=utf-8')

    def reply(self, status, body, kind):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        self.wfile.flush()


def page(path):
    links = [('/' + key, key) for key in SECTIONS] + [
        ('/room/abc-defg-hij', 'Réunion abc-defg-hij'),
        ('draritia-native://updates', 'Rechercher des mises à jour'),
        ('draritia-native://google?url=' + urllib.parse.quote(AUTHORIZE, safe=''), 'Continuer avec Google'),
        ('https://checkout.saspay.me/pay/abonnement', 'Payer l’abonnement'),
        ('https://example.org/', 'Site extérieur'),
    ]
    items = ''.join('<li><a href="%s">%s</a></li>' % (html.escape(href), html.escape(text)) for href, text in links)
    items += '<li><a href="/contact" target="_blank">Contact (nouvelle fenêtre)</a></li>'
    items += '<li><a href="/ressources/guide.pdf" download>Guide (téléchargement)</a></li>'
    title = html.escape('PelraVo · ' + path)
    return '<!doctype html><html><head><title>%s</title></head><body><ul>%s</ul></body></html>' % (title, items)


def main():
    port, downloads = int(sys.argv[1]), sys.argv[2]
    server = ThreadingHTTPServer(('127.0.0.1', port), Site)
    server.tls, server.downloads = certificate(), downloads
    server.daemon_threads = True
    print('site stand-in on 127.0.0.1:%d, downloads from %s' % (port, downloads), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()

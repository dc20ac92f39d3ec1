# Stand-in for statonline.ru, which can't be reached from here: its /domains page over HTTPS on
# 127.0.0.1:443, listing the domains of domains.txt whose zone is tld and whose name servers hold dns.
import http.server, os, ssl, sys, urllib.parse

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'domains.txt'), encoding='utf-8') as f:
    rows = [line.split() for line in f if line.strip()]


class Domains(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path != '/domains':
            return self.send_error(404)
        q = dict(urllib.parse.parse_qsl(url.query))
        found = [r[0] for r in rows if r[0].rsplit('.', 1)[1] == q.get('tld') and q.get('dns') in r[1:]]
        size, page = int(q.get('rows_per_page', 200)), int(q.get('page', 1))
        body = '<div class="left_side">Позиций: %d</div>\n' % len(found) + ''.join(
            '<a href="/whois?tld=%s&amp;domain=%s" title="Посмотреть WHOIS этого домена" target="_blank">%s</a>\n'
            % (q['tld'], d, d) for d in found[(page - 1) * size:page * size])
        data = body.encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/html; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), Domains)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()

"""Stand-ins for the service's outside servers, run by Debian's python3 from stubs/start.
- The external-IP web service on 127.0.0.1:8099: answers each GET with the caller's address.
- The mail server, Debian's aiosmtpd, on 127.0.0.1:8025 with STARTTLS: each mail is stored in
  the Maildir stubs/run/mail."""
import os
import ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox

run = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'run')
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.minimum_version = ssl.TLSVersion.TLSv1  # Mono's SmtpClient speaks TLS 1.0 only
context.set_ciphers('DEFAULT:@SECLEVEL=0')
context.load_cert_chain(os.path.join(run, 'cert.pem'), os.path.join(run, 'key.pem'))
Controller(Mailbox(os.path.join(run, 'mail')), hostname='127.0.0.1', port=8025,
           tls_context=context).start()


class ExternalIp(BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.client_address[0].encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(('127.0.0.1', 8099), ExternalIp).serve_forever()

# Stands in for the mail server that takes the printer alerts: SMTP submission with STARTTLS and one login
# account (aiosmtpd); each message it accepts is kept as one .eml file (envelope headers first) in a folder.
# Usage: /usr/bin/python3 smtp.py HOST PORT CERT KEY FOLDER LOGIN PASSWORD
import logging, os, ssl, sys, threading, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

logging.getLogger("mail.log").setLevel(logging.ERROR)  # aiosmtpd warns about its own login_data on each login
host, port, cert, key, folder, login, password = sys.argv[1:8]
os.makedirs(folder, exist_ok=True)

class Store:
    async def handle_DATA(self, server, session, envelope):
        head = 'X-Envelope-From: %s\r\nX-Envelope-To: %s\r\nX-Login: %s\r\nX-TLS: %s\r\n' % (
            envelope.mail_from, ', '.join(envelope.rcpt_tos), session.auth_data.decode() if session.auth_data else '',
            session.ssl['cipher'][1] if session.ssl else '')
        name = os.path.join(folder, time.strftime('%Y%m%d-%H%M%S.') + '%09d.eml' % (time.time_ns() % 10**9))
        with open(name + '.tmp', 'wb') as f: f.write(head.encode() + envelope.original_content)
        os.replace(name + '.tmp', name)
        return '250 OK stored'

def check(server, session, envelope, mechanism, data):
    ok = data.login.decode() == login and data.password.decode() == password
    return AuthResult(success=ok, handled=False, auth_data=data.login if ok else None)

tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(cert, key)
# Mono's SmtpClient (the program here) negotiates only TLS 1.0; .NET on Windows takes TLS 1.2 or 1.3.
tls.options &= ~(ssl.OP_NO_TLSv1 | ssl.OP_NO_TLSv1_1)
tls.set_ciphers('DEFAULT:@SECLEVEL=0')
Controller(Store(), hostname=host, port=int(port), tls_context=tls, require_starttls=True, auth_required=True,
           authenticator=check, ident='InfraPilot SMTP stand-in').start()
threading.Event().wait()

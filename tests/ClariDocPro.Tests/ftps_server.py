#!/usr/bin/env python3
"""Test helper: an explicit-FTPS server (pyftpdlib's TLS handler) with a fresh self-signed certificate.
Prints the certificate's SHA-1 fingerprint on its first line, then serves.
usage: ftps_server.py PORT USER PASSWORD FOLDER"""
import sys
import tempfile

from OpenSSL import crypto
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, user, password, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
key = crypto.PKey()
key.generate_key(crypto.TYPE_RSA, 2048)
cert = crypto.X509()
cert.get_subject().CN = '127.0.0.1'
cert.set_serial_number(1)
cert.gmtime_adj_notBefore(0)
cert.gmtime_adj_notAfter(86400)
cert.set_issuer(cert.get_subject())
cert.set_pubkey(key)
cert.sign(key, 'sha256')
with tempfile.NamedTemporaryFile(suffix='.pem', delete=False) as pem:
    pem.write(crypto.dump_certificate(crypto.FILETYPE_PEM, cert) + crypto.dump_privatekey(crypto.FILETYPE_PEM, key))
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, folder, perm='elradfmwMT')
TLS_FTPHandler.certfile = pem.name
TLS_FTPHandler.authorizer = authorizer
server = FTPServer(('127.0.0.1', port), TLS_FTPHandler)
print(cert.digest('sha1').decode(), flush=True)
server.serve_forever()

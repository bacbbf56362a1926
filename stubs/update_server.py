#!/usr/bin/env python3
"""Stand-in for the maker's update server, which can't be had here. Standard library only.

  update_server.py publish ARCHIVE VERSION SITE  splits ARCHIVE into 16 MiB parts under
      SITE/updates/releases/VERSION/<sha256>/NNN.part and writes SITE/updates/latest.json, its
      notice signed (RSA PKCS#1 v1.5, SHA-256) with the stand-in key channel-key.xml
  update_server.py serve SITE  serves SITE over HTTPS (localhost.pem) on 127.0.0.1:8443 until stopped
"""
import base64, functools, hashlib, http.server, json, os, ssl, sys
import xml.etree.ElementTree as ElementTree

HERE = os.path.dirname(os.path.abspath(__file__))
PART_BYTES = 16777216
# The DER header of a SHA-256 DigestInfo, which a PKCS#1 v1.5 signature carries before the hash.
SHA256_INFO = bytes.fromhex("3031300d060960864801650304020105000420")


def sign(data):
    key = ElementTree.parse(os.path.join(HERE, "channel-key.xml")).getroot()
    modulus, exponent = (int.from_bytes(base64.b64decode(key.find(name).text), "big") for name in ("Modulus", "D"))
    size = (modulus.bit_length() + 7) // 8
    info = SHA256_INFO + hashlib.sha256(data).digest()
    block = b"\0\1" + b"\xff" * (size - len(info) - 3) + b"\0" + info
    return pow(int.from_bytes(block, "big"), exponent, modulus).to_bytes(size, "big")


def publish(archive, version, site):
    with open(archive, "rb") as source:
        data = source.read()
    digest = hashlib.sha256(data).hexdigest()
    folder = os.path.join(site, "updates", "releases", version, digest)
    os.makedirs(folder, exist_ok=True)
    for start in range(0, len(data), PART_BYTES):
        with open(os.path.join(folder, "%03d.part" % (start // PART_BYTES)), "wb") as part:
            part.write(data[start:start + PART_BYTES])
    payload = json.dumps({"schema": 1, "version": version, "sha256": digest, "bytes": len(data)}).encode()
    with open(os.path.join(site, "updates", "latest.json"), "w") as notice:
        json.dump({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(sign(payload)).decode()}, notice)


def serve(site):
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "localhost.pem"), os.path.join(HERE, "localhost.key"))
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=site)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 8443), handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    if sys.argv[1:2] == ["publish"] and len(sys.argv) == 5:
        publish(*sys.argv[2:])
    elif sys.argv[1:2] == ["serve"] and len(sys.argv) == 3:
        serve(sys.argv[2])
    else:
        sys.exit(__doc__)

#!/bin/sh
# Stands in for the web portal's certificate (a host this machine lacks): usage cert.sh DIR.
# Makes a small CA and a certificate for portal.test (DIR/portal.pfx, no password) when missing,
# and makes the system and Mono trust that CA.
set -e
D=${1:?usage: cert.sh DIR}
mkdir -p "$D" && cd "$D"
if [ ! -f portal.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Portal Stand-in CA" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj /CN=portal.test -keyout portal.key -out portal.csr 2>/dev/null
  printf 'subjectAltName=DNS:portal.test\nextendedKeyUsage=serverAuth\n' > ext.cnf
  openssl x509 -req -in portal.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 \
    -extfile ext.cnf -out portal.crt 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey portal.key -in portal.crt -out portal.pfx
fi
# Trust is (re)installed whenever the system copy differs, so a rebuilt machine trusts it again.
T=/usr/local/share/ca-certificates/portal-stand-in-ca.crt
if ! cmp -s ca.crt "$T"; then
  cp ca.crt "$T"
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi

#!/usr/bin/env bash
# Run as root. Points the signature service's two host names, which the code fixes, at this machine,
# makes a local certificate authority with a certificate for both names (certs/server.pfx beside
# this script, for SignatureServer's HTTPS port 443) and has Mono trust that authority.
# Running it again changes nothing that is already in place.
set -euo pipefail
certs="$(cd "$(dirname "$0")" && pwd)/certs"
names="bundle.sigservice.example signatures.example"

grep -q "bundle.sigservice.example" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts

if [ ! -f "$certs/server.pfx" ]; then
  mkdir -p "$certs"
  # Mono's store files authorities by subject, so each checkout's authority gets a subject of its own.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Signature Service Stand-in CA/OU=$(openssl rand -hex 8)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=signatures.example" -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:bundle.sigservice.example,DNS:signatures.example\nextendedKeyUsage=serverAuth\n' > "$certs/server.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial -days 3650 \
    -extfile "$certs/server.ext" -out "$certs/server.crt" 2>/dev/null
  # Mono reads PKCS#12 files protected the older way only.
  openssl pkcs12 -export -inkey "$certs/server.key" -in "$certs/server.crt" -passout pass: \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$certs/server.pfx"
fi

# Named by its fingerprint, so that the authorities of several checkouts stay trusted side by side.
fingerprint=$(openssl x509 -in "$certs/ca.crt" -noout -fingerprint -sha1 | tr -dc '0-9A-F' | cut -c 1-16)
cp "$certs/ca.crt" "/usr/local/share/ca-certificates/signature-service-stand-in-$fingerprint.crt"
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt

#!/usr/bin/env bash
# Stands in for the public certificates and DNS names of the maker's servers (relay, update,
# licence hosts): run once as root (CI runs it too) before starting the stand-ins in stubs/.
# - makes, if missing, a local CA and a server certificate for the names below, once a machine,
#   in /var/lib/velrinia-stand-ins, and copies them to stubs/certs/ (git-ignored): ca.crt/ca.key,
#   server.crt/server.key and server.pfx, the one the stand-ins load. Every checkout on the
#   machine shares them; the CA's name is unique, so a new CA never shadows an older one in a
#   store. server.pfx has an EMPTY password and uses 3DES/SHA1 so that Mono can read it as well;
# - trusts the CA system-wide (update-ca-certificates; its ca-certificates-mono hook fills
#   Mono's store, checked below);
# - points the names at 127.0.0.1 in /etc/hosts.
# Idempotent.
set -euo pipefail
cd "$(dirname "$0")"
NAMES="localhost relay-cloud.example product.example fallback.example update1.example update2.example"

need=""
command -v openssl >/dev/null || need="$need openssl"
dpkg -s ca-certificates-mono >/dev/null 2>&1 || need="$need ca-certificates-mono"
if [ -n "$need" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi

store=/var/lib/velrinia-stand-ins
mkdir -p "$store" certs
cd "$store"
if [ ! -f certs/ca.crt ] || [ ! -f certs/ca.key ]; then
    mkdir -p certs
    rm -f certs/ca.* certs/server.*
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=VelriNia Stand-in CA $(date +%s)-$RANDOM" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout certs/ca.key -out certs/ca.crt
fi
if [ ! -f certs/server.pfx ]; then
    san="$(printf 'DNS:%s,' $NAMES)IP:127.0.0.1"
    openssl req -newkey rsa:2048 -nodes -subj "/CN=relay-cloud.example" -keyout certs/server.key -out certs/server.csr
    openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial -days 3650 -out certs/server.crt \
        -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "$san")
    openssl pkcs12 -export -in certs/server.crt -inkey certs/server.key -certfile certs/ca.crt -out certs/server.pfx \
        -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
    rm -f certs/server.csr
fi
cd - >/dev/null
cp "$store"/certs/ca.crt "$store"/certs/ca.key "$store"/certs/server.crt "$store"/certs/server.key "$store"/certs/server.pfx certs/

ca=/usr/local/share/ca-certificates/velrinia-stand-in-ca.crt
if ! cmp -s certs/ca.crt "$ca"; then
    cp certs/ca.crt "$ca"
    update-ca-certificates
fi

# Mono builds its chains from its own store; the hook above normally filled it.
mono_trusts() {
    csharp -e 'var c = new System.Security.Cryptography.X509Certificates.X509Certificate2("certs/server.crt"); var ch = new System.Security.Cryptography.X509Certificates.X509Chain(); ch.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck; print(ch.Build(c));' 2>/dev/null | grep -q True
}
if command -v csharp >/dev/null && ! mono_trusts; then
    cert-sync --quiet certs/ca.crt
    mono_trusts || { echo "Mono vertraut der Stand-in-CA nicht" >&2; exit 1; }
fi

missing=""
for n in $NAMES; do
    awk -v n="$n" '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == n) f = 1 } END { exit !f }' /etc/hosts || missing="$missing $n"
done
if [ -n "$missing" ]; then echo "127.0.0.1$missing" >> /etc/hosts; fi
echo "Stand-in-Zertifikate und Hosts bereit: $(pwd)/certs"

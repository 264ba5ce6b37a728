#!/bin/sh
# Stand-in for the customer's backend directory: seeds a fresh OpenLDAP database in DIR from
# seed.ldif and starts slapd on 127.0.0.1:PORT (stop it with: kill $(cat DIR/slapd.pid)).
# With TLSPORT it also serves ldaps on 127.0.0.1:TLSPORT with a certificate for localhost, made
# here and made trusted by this machine (which needs root); its subject is new at each start, since
# Mono's chain building looks an issuer up by subject alone.
# Usage: start.sh DIR PORT [TLSPORT]
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mkdir -p "$1" && cd "$1" && pwd)
rm -rf "$dir/db" && mkdir "$dir/db"
sed "s|@DIR@|$dir|g" "$here/slapd.conf" > "$dir/slapd.conf"
urls="ldap://127.0.0.1:$2/"
if [ -n "$3" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost/OU=$(date +%s%N)" -addext subjectAltName=DNS:localhost \
        -keyout "$dir/server.key" -out "$dir/server.crt" 2>/dev/null
    cp "$dir/server.crt" /usr/local/share/ca-certificates/gateway-backend.crt
    update-ca-certificates >/dev/null 2>&1
    sed -i "/^pidfile/i TLSCertificateFile $dir/server.crt\nTLSCertificateKeyFile $dir/server.key" "$dir/slapd.conf"
    urls="$urls ldaps://127.0.0.1:$3/"
fi
slapadd -q -f "$dir/slapd.conf" -l "$here/seed.ldif"
slapd -f "$dir/slapd.conf" -h "$urls"

#!/bin/sh
# Stand-in for the customer's backend directory: seeds a fresh OpenLDAP database in DIR from
# seed.ldif and starts slapd on 127.0.0.1:PORT (stop it with: kill $(cat DIR/slapd.pid)).
# Usage: start.sh DIR PORT
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mkdir -p "$1" && cd "$1" && pwd)
rm -rf "$dir/db" && mkdir "$dir/db"
sed "s|@DIR@|$dir|g" "$here/slapd.conf" > "$dir/slapd.conf"
slapadd -q -f "$dir/slapd.conf" -l "$here/seed.ldif"
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$2/"

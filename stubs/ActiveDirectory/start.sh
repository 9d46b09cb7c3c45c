#!/usr/bin/env bash
# Active Directory stand-in: starts Debian's slapd on 127.0.0.1:PORT with its database and
# configuration in DIR, the AD-like schema (ad.schema) and the small directory (directory.ldif).
# Usage: start.sh DIR PORT. slapd runs in the background; its pid is in DIR/slapd.pid.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=$1
port=$2
mkdir -p "$dir"
sed -e "s|@HERE@|$here|g" -e "s|@DIR@|$dir|g" "$here/slapd.conf" > "$dir/slapd.conf"
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
for _ in $(seq 50); do
    ldapsearch -x -H "ldap://127.0.0.1:$port" -s base -b "" >/dev/null 2>&1 && break
    sleep 0.2
done
ldapadd -x -H "ldap://127.0.0.1:$port" -D "cn=admin,dc=corp,dc=melravia,dc=test" -w admin-secret -f "$here/directory.ldif" >/dev/null

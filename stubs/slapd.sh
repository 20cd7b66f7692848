#!/bin/sh
# Directory stand-in for Form2: starts Debian's slapd on a loopback port with its own small
# database, loaded from directory.ldif beside this script, and a schema holding only what the
# groups need. Usage: stubs/slapd.sh [port]. Prints the LDAP path to put in SENDASGROUP_LDAP_PATH.
set -e
PORT=${1:-3890}
HERE=$(cd "$(dirname "$0")" && pwd)
DIR=$(mktemp -d /tmp/sendasgroup-ldap.XXXXXX)
cat > "$DIR/group.schema" <<'SCHEMA'
attributetype ( 1.2.840.113556.1.4.750 NAME 'groupType' EQUALITY integerMatch
    SYNTAX 1.3.6.1.4.1.1466.115.121.1.27 SINGLE-VALUE )
objectclass ( 1.2.840.113556.1.5.8 NAME 'group' SUP top STRUCTURAL
    MUST cn MAY ( displayName $ mail $ groupType $ member ) )
SCHEMA
cat > "$DIR/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $DIR/group.schema
pidfile $DIR/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=example,dc=org"
directory $DIR
access to * by * read
CONF
slapadd -q -f "$DIR/slapd.conf" -l "$HERE/directory.ldif"
pkill -f "ldap://127.0.0.1:$PORT/" && sleep 1 || true
slapd -f "$DIR/slapd.conf" -h "ldap://127.0.0.1:$PORT/"
echo "LDAP://127.0.0.1:$PORT/dc=example,dc=org"

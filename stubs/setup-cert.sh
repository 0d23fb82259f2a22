#!/usr/bin/env bash
# Makes the certificate for `localhost` that the ESXi host stand-in (stubs/Vim25Api/EsxiHost.cs) serves its datastore
# HTTPS service with, when none exists, and trusts it in the system store (Mono reads it through ca-certificates-mono).
# Nothing it makes is committed.
set -euo pipefail
dir=/usr/local/share/esxi-standin
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
[ -f "$dir/localhost.pfx" ] && exit 0
tmp=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$tmp/localhost.key" -out "$tmp/localhost.crt" 2>/dev/null
# Mono reads PKCS#12 only with these older algorithms
openssl pkcs12 -export -in "$tmp/localhost.crt" -inkey "$tmp/localhost.key" -out "$tmp/localhost.pfx" \
    -passout pass:standin -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
$sudo mkdir -p "$dir"
$sudo cp "$tmp/localhost.pfx" "$dir/"
$sudo chmod 644 "$dir/localhost.pfx"
$sudo cp "$tmp/localhost.crt" /usr/local/share/ca-certificates/esxi-standin-localhost.crt
$sudo update-ca-certificates >/dev/null
rm -rf "$tmp"

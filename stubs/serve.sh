#!/usr/bin/env bash
# Stand-in for the vendor's update servers: makes and trusts a certificate for the two hosts when missing
# ("serve.sh cert" stops there), lays out a release of the stand-in installer in stubs/out/root, and
# starts the stand-in server on 127.0.0.1:$PORT (default 8443).
# Usage: bash stubs/serve.sh [version, default 0.4.3] [MB appended to the installer, default 0]
set -eu
cd "$(dirname "$0")"; mkdir -p out
if [ ! -f out/cert.p12 ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout out/key.pem -out out/cert.pem -subj "/CN=vendor.example/O=stand-in $(openssl rand -hex 4)" \
    -addext "subjectAltName=DNS:vendor.example,DNS:downloads.vendor.example" -addext "basicConstraints=critical,CA:TRUE"
  openssl pkcs12 -export -legacy -in out/cert.pem -inkey out/key.pem -out out/cert.p12 -passout pass:
  cert-sync --user out/cert.pem
fi
[ "${1:-}" = cert ] && exit 0
v=${1:-0.4.3}; d=out/root/downloads.vendor.example/downloads; f=sendCAM-$v-setup.exe
rm -rf out/root; mkdir -p out/root/vendor.example/downloads $d
mcs -out:out/server.exe Server.cs
mcs -out:$d/$f Installer.cs
head -c $((${2:-0} * 1000000)) /dev/urandom >> $d/$f
printf '{"version":"%s","url":"https://downloads.vendor.example/downloads/%s","sha256":"%s","size":%s}' \
  "$v" "$f" "$(sha256sum < $d/$f | cut -c1-64)" "$(stat -c %s $d/$f)" > out/root/vendor.example/downloads/channel-v2.json
exec mono out/server.exe out/root out/cert.p12 "${PORT:-8443}"

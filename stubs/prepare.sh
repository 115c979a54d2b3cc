#!/usr/bin/env bash
# Builds the receiver and its stand-ins, and does the one-time host setup for the gateway
# stand-in (as root): radio-gateway.example and downloads.example in /etc/hosts point at this
# machine, and a local certificate authority that Mono trusts signs the stand-in's certificate.
# The certificate files live in /usr/local/share/cryoradio-stand-in (server.pfx, no password).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
repo=$(dirname "$here")
certs=/usr/local/share/cryoradio-stand-in

if ! grep -q "radio-gateway.example" /etc/hosts; then
  echo "127.0.0.1 radio-gateway.example downloads.example" >> /etc/hosts
fi
if [ ! -f "$certs/server.pfx" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=CryoRadio stand-in CA" \
    -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=radio-gateway.example" \
    -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:radio-gateway.example,DNS:downloads.example\nextendedKeyUsage=serverAuth\n' > "$certs/server.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 3650 -extfile "$certs/server.ext" -out "$certs/server.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$certs/server.key" -in "$certs/server.crt" -out "$certs/server.pfx"
fi
if ! cmp -s "$certs/ca.crt" /usr/local/share/ca-certificates/cryoradio-stand-in.crt; then
  cp "$certs/ca.crt" /usr/local/share/ca-certificates/cryoradio-stand-in.crt
  update-ca-certificates > /dev/null
fi

[ -f "$here/winmm/libwinmm.so" ] && [ "$here/winmm/libwinmm.so" -nt "$here/winmm/winmm.c" ] ||
  gcc -shared -fPIC -pthread -o "$here/winmm/libwinmm.so" "$here/winmm/winmm.c"
for project in src/CryoRadioReceiver.csproj stubs/gateway/CryoRadioGateway.csproj stubs/setup/CryoRadioSetup.csproj; do
  dotnet build "$repo/$project" -c Release -nologo -v quiet > /tmp/cryoradio-build.log 2>&1 ||
    { cat /tmp/cryoradio-build.log; exit 1; }
done

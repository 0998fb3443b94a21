#!/usr/bin/env bash
# Makes the stand-ins' data under run/ when it is missing (nothing here is committed):
#   run/pki   a test CA and two RSA key pairs with their certificates, made with openssl:
#             "Juan Perez (FIRMA)" and "Juan Perez (AUTENTICACION)"
#   run/card  the virtual card's data folder: stubs/card-data plus the two certificates (DER)
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
pki="$root/run/pki"
card="$root/run/card"

if [ ! -f "$pki/autenticacion.crt" ]; then
  mkdir -p "$pki"
  cd "$pki"
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=BRIVIVIA CA de pruebas" 2>/dev/null
  n=1
  for who in firma autenticacion; do
    subject="Juan Perez ($(echo "$who" | tr a-z A-Z))"
    openssl req -newkey rsa:2048 -nodes -keyout "$who.key" -out "$who.csr" -subj "/CN=$subject/O=BRIVIVIA" 2>/dev/null
    printf 'keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment\n' > "$who.ext"
    openssl x509 -req -in "$who.csr" -CA ca.crt -CAkey ca.key -set_serial "$n" -days 3650 -extfile "$who.ext" -out "$who.crt" 2>/dev/null
    openssl x509 -in "$who.crt" -outform DER -out "$who.der"
    n=$((n + 1))
  done
fi

if [ ! -f "$card/datos.txt" ]; then
  mkdir -p "$card"
  cp "$root"/stubs/card-data/* "$card/"
  cp "$pki/firma.der" "$card/cert0.der"
  cp "$pki/autenticacion.der" "$card/cert1.der"
fi

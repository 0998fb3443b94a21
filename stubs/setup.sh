#!/usr/bin/env bash
# Makes the stand-ins' data under run/ (or $BRIVIVIA_RUN) when it is missing (nothing here is committed):
#   run/pki   a test CA and two RSA key pairs with their certificates, made with openssl:
#             "Juan Perez (FIRMA)" and "Juan Perez (AUTENTICACION)"
#   run/card  the virtual card's data folder: stubs/card-data plus the two certificates (DER) and the
#             FIRMA key (cert0.key) that the card signs with
#   run/softhsm  SoftHSM2's configuration and token "BRIVIVIA" (SO PIN 12345678, user PIN 1234) with both
#             key pairs and certificates imported by pkcs11-tool, each pair under its own CKA_ID, and the
#             enrolled finger's file huella (the user PIN)
#   run/lib/asepkcs.dll  the card module's stand-in (stubs/asepkcs) over SoftHSM2, built with gcc (for LD_LIBRARY_PATH)
#   run/lib/libkernel32.so  the kernel32 stand-in (stubs/kernel32), built with gcc, for LD_PRELOAD
#   run/lib/libCryptUI.so  the CryptUI.dll stand-in (stubs/cryptui), built with gcc (for LD_LIBRARY_PATH)
#   run/www   what the web server stand-in serves: stubs/www and the CA's CRL (brivivia.crl), which
#             revokes "Juan Perez (AUTENTICACION)"; both certificates name it as their CRL distribution point
# Use it with: export SOFTHSM2_CONF=run/softhsm/softhsm2.conf LD_LIBRARY_PATH=run/lib
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
run="${BRIVIVIA_RUN:-$root/run}"
pki="$run/pki"
card="$run/card"

if [ ! -f "$pki/autenticacion.crt" ]; then
  mkdir -p "$pki"
  cd "$pki"
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=BRIVIVIA CA de pruebas" 2>/dev/null
  n=1
  for who in firma autenticacion; do
    subject="Juan Perez ($(echo "$who" | tr a-z A-Z))"
    openssl req -newkey rsa:2048 -nodes -keyout "$who.key" -out "$who.csr" -subj "/O=BRIVIVIA/CN=$subject" 2>/dev/null
    printf 'keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment\ncrlDistributionPoints=URI:http://crl.brivivia.example/brivivia.crl\n' > "$who.ext"
    openssl x509 -req -in "$who.csr" -CA ca.crt -CAkey ca.key -set_serial "$n" -days 3650 -extfile "$who.ext" -out "$who.crt" 2>/dev/null
    openssl x509 -in "$who.crt" -outform DER -out "$who.der"
    n=$((n + 1))
  done
  printf '[ca]\ndefault_ca=CA_default\n[CA_default]\ndatabase=index.txt\ncrlnumber=crlnumber\ndefault_md=sha256\ndefault_crl_days=3650\ncertificate=ca.crt\nprivate_key=ca.key\n' > ca.cnf
  : > index.txt
  echo 01 > crlnumber
  openssl ca -config ca.cnf -revoke autenticacion.crt 2>/dev/null
  openssl ca -config ca.cnf -gencrl -out crl.pem 2>/dev/null
  cd "$root"
fi

mkdir -p "$run/www"
cp -r "$root"/stubs/www/* "$run/www/"
openssl crl -in "$pki/crl.pem" -outform DER -out "$run/www/brivivia.crl"
mkdir -p "$run/lib"
# The C stand-ins, built when their source is newer. An older run/ holds asepkcs.dll as a link to SoftHSM2's
# library: the link is removed, never written through.
build() {
  [ ! -L "$run/lib/$1" ] && [ "$run/lib/$1" -nt "$root/stubs/$2" ] ||
    { rm -f "$run/lib/$1"; gcc -shared -fPIC -O2 -I/usr/include/p11-kit-1 -o "$run/lib/$1" "$root/stubs/$2"; }
}
build libkernel32.so kernel32/kernel32.c
build libCryptUI.so cryptui/cryptui.c
build asepkcs.dll asepkcs/asepkcs.c

if [ ! -f "$card/datos.txt" ]; then
  mkdir -p "$card"
  cp "$root"/stubs/card-data/* "$card/"
  cp "$pki/firma.der" "$card/cert0.der"
  cp "$pki/autenticacion.der" "$card/cert1.der"
fi
[ -f "$card/cert0.key" ] || cp "$pki/firma.key" "$card/cert0.key"

hsm="$run/softhsm"
lib=/usr/lib/softhsm/libsofthsm2.so
if [ ! -f "$hsm/softhsm2.conf" ]; then
  mkdir -p "$hsm/tokens"
  printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$hsm" > "$hsm/softhsm2.conf"
  export SOFTHSM2_CONF="$hsm/softhsm2.conf"
  softhsm2-util --init-token --free --label BRIVIVIA --so-pin 12345678 --pin 1234 > /dev/null
  for who in firma autenticacion; do
    id=$(printf '%s' "$who" | tr a-z A-Z | od -An -tx1 | tr -d ' \n')
    label="Juan Perez ($(echo "$who" | tr a-z A-Z))"
    pkcs11-tool --module "$lib" --token-label BRIVIVIA --login --pin 1234 --write-object "$pki/$who.key" \
      --type privkey --id "$id" --label "$label" > /dev/null
    pkcs11-tool --module "$lib" --token-label BRIVIVIA --login --pin 1234 --write-object "$pki/$who.der" \
      --type cert --id "$id" --label "$label" > /dev/null
  done
  printf 1234 > "$hsm/huella"
fi

#!/bin/sh
# Seed data for 025 (TPM Based Certificate Viewer): test certificates in the current user's "My"
# store as Mono keeps it (certificates in ~/.config/.mono/certs/My, private keys in
# ~/.config/.mono/keypairs; XDG_CONFIG_HOME moves both). Each key pair file gets the name of the
# provider that holds the key, which the crypt32 stand-in reports. Every run adds new certificates.
#   sh stubs/seed/025-certificates.sh
set -e
keys="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/keypairs"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
echo "2.23.133.6.1.1 = ASN1:NULL" > "$work/tpm.ext"   # the TPM-certified extension

# seed COMMON-NAME DAYS PROVIDER [EXTENSION-FILE]: no provider, no private key; "-", the key file as
# certmgr -importKey writes it (no provider named)
seed() {
    # Mono pads D, DP, DQ and InverseQ to full length, and its BoringSSL then refuses the key (no
    # HasPrivateKey) where the padding makes a non-minimal INTEGER: draw keys until none does.
    until openssl genrsa -out "$work/key" 2048 2>/dev/null && openssl rsa -in "$work/key" -traditional -outform der 2>/dev/null |
        openssl asn1parse -inform der | awk '/INTEGER/ { sub(/.*l= */, ""); l = $1 + 0; if (l > 3 && l < 128 || l > 129 && l < 256) exit 1 }'
    do :; done
    openssl req -new -key "$work/key" -out "$work/req" -subj "/CN=$1" 2>/dev/null
    openssl x509 -req -in "$work/req" -signkey "$work/key" -days "$2" ${4:+-extfile "$4"} -out "$work/cert" 2>/dev/null
    openssl x509 -in "$work/cert" -outform der -out "$work/cert.cer"
    certmgr -add -c My "$work/cert.cer" >/dev/null
    if [ -n "$3" ]; then
        openssl pkcs12 -export -in "$work/cert" -inkey "$work/key" -out "$work/cert.pfx" -passout pass:seed \
            -macalg sha1 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES
        mkdir -p "$keys"
        ls "$keys" | LC_ALL=C sort > "$work/before"
        certmgr -importKey -c -p seed My "$work/cert.pfx" >/dev/null
        new=$(ls "$keys" | LC_ALL=C sort | LC_ALL=C comm -13 "$work/before" -)
        [ "$3" = - ] || sed -i "s|<Provider |<Provider Name=\"$3\" |" "$keys/$new"
    fi
    echo "added: CN=$1${3:+ (key in $3)}"
}

seed "025 TPM Key" 365 "Wave TPM Cryptographic Provider" "$work/tpm.ext"
seed "025 Virtual Smart Card Key" 365 "Microsoft Base Smart Card Crypto Provider"
seed "025 Software Key" 365 "Microsoft Enhanced Cryptographic Provider v1.0"
seed "025 Unnamed Key" 365 -
seed "025 Expired Key" -1 "Microsoft Enhanced Cryptographic Provider v1.0"
seed "025 Without Key" 365 ""

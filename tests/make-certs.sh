#!/usr/bin/env bash
# Makes the test certificates and CMS data with Debian's openssl, into tests/certs/.
# gateway: the device (CN=ABC123.SMGW, serialNumber=7); headend: the Tls side; enc: RSA recipient of CMS.
set -euo pipefail
cd "$(dirname "$0")" && mkdir -p certs && cd certs
for name in gateway headend; do
  openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-256 -out $name.key.pem
done
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out enc.key.pem 2>/dev/null
openssl req -new -x509 -days 3650 -key gateway.key.pem -out gateway.cert.pem -subj "/CN=ABC123.SMGW/serialNumber=7"
openssl req -new -x509 -days 3650 -key headend.key.pem -out headend.cert.pem -subj "/CN=HEADEND"
openssl req -new -x509 -days 3650 -key enc.key.pem -out enc.cert.pem -subj "/CN=ABC123.wanenc"
# signed by the gateway, then encrypted to enc
printf '<?xml version="1.0"?><meter id="7">42</meter>' > message.txt
openssl cms -sign -nodetach -binary -in message.txt -signer gateway.cert.pem -inkey gateway.key.pem -outform DER -out message.signed.der
openssl cms -encrypt -binary -in message.signed.der -outform DER -aes-256-cbc -out message.cms.der enc.cert.pem

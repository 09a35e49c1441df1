#!/usr/bin/env bash
# Stand-in for the smart card, its reader and the AgID server (see README, "Stand-ins").
# - the card: a SoftHSM2 token with an authentication and a signing certificate and their RSA keys,
#   and a third with no key usage, all issued by a stand-in CA whose CRL distribution point is on 127.0.0.1;
# - the card's PKCS#11 library: libsofthsm2.so linked under the DLL names that the ATR maps give,
#   in a folder that PATH names after a ';' (ATRUtils splits PATH on ';', as on Windows);
# - the reader: the readers file that WINSCARD_READERS names (one "reader name=ATR" a line);
# - the AgID server: python3's http.server on 127.0.0.1 serving TL/TSL-IT.xml and the CRL;
# - the stores: the auth certificate in Mono's user store My, the CA in Trust (StoreName.Root).
# Usage: bash stubs/card.sh COMMAND [ARGS...]  runs COMMAND with all of it set up, then stops the server.
#        bash stubs/card.sh serve              starts SmartCardManager under Mono the same way.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
export CARD_DIR=${CARD_DIR:-/tmp/caldania-card} CARD_PIN=${CARD_PIN:-12345678}
port=${TSL_PORT:-8765}
card_atr=3BFF1800FF8131FE55006B02090200011101434E531131808E
softhsm=$(ls /usr/lib/softhsm/libsofthsm2.so /usr/lib/*/softhsm/libsofthsm2.so 2>/dev/null | head -1)

# the certificates of earlier stand-in cards leave the stores
for store in My Trust; do
    certmgr -list -c "$store" 2>/dev/null | awk '/Issuer Name:.*Stand-in CA/ { f = 1 } f && /Unique Hash/ { print $3; f = 0 }' |
        while read -r hash; do certmgr -del -c "$store" "$hash" >/dev/null; done
done
rm -rf "$CARD_DIR"
mkdir -p "$CARD_DIR/tokens" "$CARD_DIR/lib" "$CARD_DIR/www/TL"
cd "$CARD_DIR"
touch index.txt
echo 01 > crlnumber
cat > ca.cnf <<EOF
[req]
distinguished_name = dn
[dn]
[ca]
default_ca = stand_in
[stand_in]
database = $CARD_DIR/index.txt
crlnumber = $CARD_DIR/crlnumber
default_md = sha256
default_crl_days = 30
[ca_ext]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
[auth]
keyUsage = critical, digitalSignature
extendedKeyUsage = clientAuth
crlDistributionPoints = URI:http://127.0.0.1:$port/ca.crl
[sign]
keyUsage = critical, nonRepudiation
crlDistributionPoints = URI:http://127.0.0.1:$port/ca.crl
[plain]
basicConstraints = CA:false
EOF
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -config ca.cnf \
    -extensions ca_ext -subj "/C=IT/O=Stand-in Trust Services/CN=Stand-in CA" 2>/dev/null
issue() { # name subject extensions
    openssl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -config ca.cnf -subj "$2" 2>/dev/null
    openssl x509 -req -in "$1.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 730 -sha256 \
        -extfile ca.cnf -extensions "$3" -out "$1.crt" 2>/dev/null
    openssl x509 -in "$1.crt" -outform DER -out "$1.der"
}
issue auth "/C=IT/O=Stand-in/CN=Mario Rossi Auth" auth
issue sign "/C=IT/O=Stand-in/CN=Mario Rossi" sign
issue revoked "/C=IT/O=Stand-in/CN=Revoked User" sign
issue other "/C=IT/O=Stand-in/CN=Mario Rossi Servizi" plain
openssl ca -config ca.cnf -keyfile ca.key -cert ca.crt -revoke revoked.crt 2>/dev/null
openssl ca -config ca.cnf -keyfile ca.key -cert ca.crt -gencrl -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform DER -out www/ca.crl
cat > www/TL/TSL-IT.xml <<EOF
<?xml version="1.0" encoding="UTF-8"?>
<tsl:TrustServiceStatusList xmlns:tsl="http://uri.etsi.org/02231/v2#">
  <tsl:TrustServiceProviderList><tsl:TrustServiceProvider><tsl:TSPServices><tsl:TSPService>
    <tsl:ServiceInformation><tsl:ServiceDigitalIdentity><tsl:DigitalId>
      <tsl:X509Certificate>$(openssl x509 -in ca.crt -outform DER | base64 -w0)</tsl:X509Certificate>
    </tsl:DigitalId></tsl:ServiceDigitalIdentity></tsl:ServiceInformation>
  </tsl:TSPService></tsl:TSPServices></tsl:TrustServiceProvider></tsl:TrustServiceProviderList>
</tsl:TrustServiceStatusList>
EOF

# the card
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$CARD_DIR" > softhsm2.conf
export SOFTHSM2_CONF=$CARD_DIR/softhsm2.conf
softhsm2-util --init-token --free --label "Stand-in CNS" --so-pin 87654321 --pin "$CARD_PIN" >/dev/null
for cert in auth:41555448 sign:5349474E other:4F54484552; do
    name=${cert%%:*} id=${cert##*:}
    softhsm2-util --import "$name.key" --token "Stand-in CNS" --label "$name" --id "$id" --pin "$CARD_PIN" >/dev/null
    pkcs11-tool --module "$softhsm" --token-label "Stand-in CNS" --login --pin "$CARD_PIN" \
        --write-object "$name.der" --type cert --id "$id" --label "$name" >/dev/null
done
for dll in bit4ipki bit4opki bit4xpki bit4p11 asepkcs siecap11; do
    ln -s "$softhsm" "lib/$dll.dll"
done
echo "Stand-in Reader 0=$card_atr" > readers.txt
certmgr -add -c My auth.crt >/dev/null
certmgr -add -c Trust ca.crt >/dev/null

# the AgID server
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$CARD_DIR/www" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done

export WINSCARD_READERS=$CARD_DIR/readers.txt PATH="$PATH:;$CARD_DIR/lib"
cd "$root"
if [ "${1:-}" = serve ]; then # SmartCardManager reads the AgID address from the settings file beside it
    exe=$root/002_CaldaniaSmartCardMaganer/src/SmartCardMaganer/bin/Debug/net48/SmartCardMaganer.exe
    printf '<appSettings>\n  <add key="BASE_URL_TSL" value="http://127.0.0.1:%s" />\n</appSettings>\n' "$port" \
        > "$(dirname "$exe")/SmartCardMaganer.local.config"
    set -- mono "$exe"
fi
set +e
"$@"

#!/usr/bin/env bash
# Sets up and starts the hosts the signing, token and revocation jobs use on this machine:
# - a local test CA (openssl) whose certificates name pki host URLs for OCSP, CRL, CA issuers and TSA;
# - that host name on an address of this machine (MIRIVO_PKI_ADDR on lo, in /etc/hosts);
# - `openssl ocsp` as OCSP responder, the CA certificate and CRL served over HTTP from a folder,
#   and the TSA stand-in in stubs/Tsa;
# - a SoftHSM2 token (label MiriVo) holding the signer's key and certificate, its library linked
#   where TokenHandle's driver search looks (/usr/lib);
# - the test CA in the system trust store, the test signers in the user's .NET certificate store.
# Everything it makes lives in MIRIVO_HOSTS_DIR (default .hosts), with hosts.env naming the results.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
DIR="${MIRIVO_HOSTS_DIR:-$ROOT/.hosts}"
PKI_HOST="${MIRIVO_PKI_HOST:-pki.mirivo.test}"
PKI_ADDR="${MIRIVO_PKI_ADDR:-203.0.113.7}"
HTTP_PORT="${MIRIVO_PKI_HTTP_PORT:-8780}"
OCSP_PORT="${MIRIVO_PKI_OCSP_PORT:-8781}"
TSA_PORT="${MIRIVO_PKI_TSA_PORT:-8782}"
USER_PIN="${MIRIVO_TOKEN_PIN:-123456}"
SO_PIN="${MIRIVO_TOKEN_SO_PIN:-12345678}"

need=()
command -v softhsm2-util >/dev/null || need+=(softhsm2)
command -v pkcs11-tool >/dev/null || need+=(opensc)
command -v openssl >/dev/null || need+=(openssl)
command -v ip >/dev/null || need+=(iproute2)
command -v update-ca-certificates >/dev/null || need+=(ca-certificates)
command -v python3 >/dev/null || need+=(python3)
[ -f /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ] || need+=(fonts-dejavu-core)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# Stop servers of an earlier run, wherever it was started from.
if [ -f "$DIR/pids" ]; then xargs -r kill < "$DIR/pids" 2>/dev/null || true; fi
pkill -f "http.server $HTTP_PORT " 2>/dev/null || true
pkill -f "openssl ocsp -index .* -port $OCSP_PORT " 2>/dev/null || true
pkill -f "tsa_server.py $PKI_ADDR $TSA_PORT " 2>/dev/null || true
sleep 0.5
rm -rf "$DIR" && mkdir -p "$DIR/www" "$DIR/ca/newcerts"
cd "$DIR"

ip addr show dev lo | grep -q " $PKI_ADDR/" || ip addr add "$PKI_ADDR/32" dev lo
grep -v " $PKI_HOST\$" /etc/hosts > hosts.tmp || true
echo "$PKI_ADDR $PKI_HOST" >> hosts.tmp
cat hosts.tmp > /etc/hosts && rm hosts.tmp

touch ca/index.txt && echo 1000 > ca/serial && echo 1000 > ca/crlnumber
cat > ca.cnf <<CNF
[ca]
default_ca = test_ca
[test_ca]
dir = $DIR/ca
database = \$dir/index.txt
new_certs_dir = \$dir/newcerts
serial = \$dir/serial
crlnumber = \$dir/crlnumber
certificate = $DIR/ca.crt
private_key = $DIR/ca.key
default_md = sha256
default_days = 825
default_crl_days = 30
policy = any
copy_extensions = none
[any]
commonName = supplied
organizationName = optional
countryName = optional
[req]
distinguished_name = dn
prompt = no
[dn]
CN = MiriVo Test Root CA
[root_ext]
basicConstraints = critical,CA:true
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
[signer_ext]
basicConstraints = CA:false
keyUsage = critical,digitalSignature,nonRepudiation
extendedKeyUsage = emailProtection,1.3.6.1.4.1.311.10.3.12
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
authorityInfoAccess = OCSP;URI:http://$PKI_HOST:$OCSP_PORT,caIssuers;URI:http://$PKI_HOST:$HTTP_PORT/ca.crt
crlDistributionPoints = URI:http://$PKI_HOST:$HTTP_PORT/ca.crl
[inter_ext]
basicConstraints = critical,CA:true,pathlen:0
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
authorityInfoAccess = caIssuers;URI:http://$PKI_HOST:$HTTP_PORT/ca.crt
[chain_signer_ext]
basicConstraints = CA:false
keyUsage = critical,digitalSignature,nonRepudiation
authorityKeyIdentifier = keyid
authorityInfoAccess = caIssuers;URI:http://$PKI_HOST:$HTTP_PORT/inter.crt
[ocsp_ext]
basicConstraints = CA:false
keyUsage = critical,digitalSignature
extendedKeyUsage = OCSPSigning
[tsa_ext]
basicConstraints = CA:false
keyUsage = critical,digitalSignature,nonRepudiation
extendedKeyUsage = critical,timeStamping
authorityInfoAccess = caIssuers;URI:http://$PKI_HOST:$HTTP_PORT/ca.crt
CNF

ossl() { openssl "$@" 2>/dev/null; }
ossl req -x509 -new -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -config ca.cnf -extensions root_ext
issue() { # name CN extensions
  ossl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "/CN=$2/O=MiriVo Test"
  ossl ca -batch -config ca.cnf -in "$1.csr" -out "$1.crt" -extensions "$3" -notext
}
issue signer "MiriVo Test Signer" signer_ext
issue revoked "MiriVo Revoked Signer" signer_ext
issue ocsp "MiriVo Test OCSP" ocsp_ext
issue tsa "MiriVo Test TSA" tsa_ext
issue inter "MiriVo Test Issuing CA" inter_ext
# A signer under the issuing CA, whose certificate this machine does not hold: chain repair fetches it by AIA.
ossl req -new -newkey rsa:2048 -nodes -keyout chain.key -out chain.csr -subj "/CN=MiriVo Chain Signer/O=MiriVo Test"
ossl x509 -req -in chain.csr -CA inter.crt -CAkey inter.key -set_serial 0x5A5A -days 825 -sha256 -extfile ca.cnf -extensions chain_signer_ext -out chain.crt
openssl pkcs12 -export -in chain.crt -inkey chain.key -out chain.p12 -passout pass: -name "MiriVo Chain Signer"
openssl x509 -in inter.crt -outform DER -out www/inter.crt
ossl ca -config ca.cnf -revoke revoked.crt -crl_reason keyCompromise
ossl ca -config ca.cnf -gencrl -out ca.crl.pem
openssl crl -in ca.crl.pem -outform DER -out www/ca.crl
openssl x509 -in ca.crt -outform DER -out www/ca.crt
openssl pkcs12 -export -in signer.crt -inkey signer.key -certfile ca.crt -out signer.p12 -passout pass: -name "MiriVo Test Signer"

cat > ts.cnf <<CNF
[tsa]
default_tsa = tsa_config
[tsa_config]
dir = $DIR
serial = \$dir/tsaserial
signer_cert = \$dir/tsa.crt
certs = \$dir/ca.crt
signer_key = \$dir/tsa.key
signer_digest = sha256
default_policy = 1.3.6.1.4.1.99999.1
digests = sha1, sha256, sha384, sha512
accuracy = secs:1
ordering = yes
tsa_name = no
ess_cert_id_chain = no
ess_cert_id_alg = sha256
CNF
echo 01 > tsaserial

# The test CA is trusted by this machine, as a CA that issued a user's certificate would be.
cp ca.crt /usr/local/share/ca-certificates/mirivo-test-ca.crt && update-ca-certificates >/dev/null 2>&1

# The test signer and the chain signer in the .NET CurrentUser\My store of the user who runs this
# (on Linux <SHA-1 thumbprint>.pfx files), the Windows certificate store's replacement on this
# machine, so that the service started as the README says signs a hash and lists its certificates.
MY="$HOME/.dotnet/corefx/cryptography/x509stores/my"
mkdir -p -m 700 "$MY"
# Test signers an earlier run put there, from this checkout or another, whose CA this run replaces:
# they share the signer's serial number, so a lookup by serial could find one of them.
for f in "$MY"/*.pfx; do
  if [ -f "$f" ] && openssl pkcs12 -in "$f" -passin pass: -nokeys 2>/dev/null | grep -q "O = MiriVo Test"; then rm -f "$f"; fi
done
for n in signer chain; do
  tp=$(openssl x509 -in "$n.crt" -noout -fingerprint -sha1 | cut -d= -f2 | tr -d :)
  openssl pkcs12 -export -in "$n.crt" -inkey "$n.key" -out "$MY/$tp.pfx" -passout pass:
done

# SoftHSM2 token with the signer's key and certificate.
LIB=/usr/lib/softhsm/libsofthsm2.so
[ -e /usr/lib/libsofthsm2.so ] || ln -s "$LIB" /usr/lib/libsofthsm2.so
softhsm2-util --delete-token --token MiriVo >/dev/null 2>&1 || true
softhsm2-util --init-token --free --label MiriVo --so-pin "$SO_PIN" --pin "$USER_PIN" >/dev/null
openssl pkcs8 -topk8 -nocrypt -in signer.key -outform DER -out signer.key.der
openssl x509 -in signer.crt -outform DER -out signer.der
pkcs11-tool --module "$LIB" --token-label MiriVo --login --pin "$USER_PIN" --write-object signer.key.der --type privkey --id 01 --label "MiriVo Test Signer" >/dev/null
pkcs11-tool --module "$LIB" --token-label MiriVo --login --pin "$USER_PIN" --write-object signer.der --type cert --id 01 --label "MiriVo Test Signer" >/dev/null
TOKEN_SERIAL=$(softhsm2-util --show-slots | awk '/Serial number:/{s=$3} /Label: *MiriVo/{print s; exit}')

# Servers.
nohup python3 -m http.server "$HTTP_PORT" --bind "$PKI_ADDR" --directory www >http.log 2>&1 & echo $! >> pids
nohup openssl ocsp -index ca/index.txt -port "$OCSP_PORT" -rsigner ocsp.crt -rkey ocsp.key -CA ca.crt -nmin 60 >ocsp.log 2>&1 & echo $! >> pids
nohup python3 "$ROOT/stubs/Tsa/tsa_server.py" "$PKI_ADDR" "$TSA_PORT" "$DIR" >tsa.log 2>&1 & echo $! >> pids

cat > hosts.env <<ENV
MIRIVO_HOSTS_DIR=$DIR
MIRIVO_TSA_URL=http://$PKI_HOST:$TSA_PORT
MIRIVO_OCSP_URL=http://$PKI_HOST:$OCSP_PORT
MIRIVO_CA_URL=http://$PKI_HOST:$HTTP_PORT/ca.crt
MIRIVO_ROOT_CA_BASE_URL=http://$PKI_HOST:$HTTP_PORT
MIRIVO_SIGNER_SERIAL=$(openssl x509 -in signer.crt -noout -serial | cut -d= -f2)
MIRIVO_TOKEN_SERIAL=$TOKEN_SERIAL
MIRIVO_TOKEN_LIBRARY=libsofthsm2
MIRIVO_TOKEN_PIN=$USER_PIN
MIRIVO_TOKEN_SO_PIN=$SO_PIN
ENV
for i in $(seq 1 50); do
  curl -sf "http://$PKI_HOST:$HTTP_PORT/ca.crt" -o /dev/null && break; sleep 0.2
done
echo "hosts ready: $DIR/hosts.env"

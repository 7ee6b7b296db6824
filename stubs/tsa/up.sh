#!/usr/bin/env bash
# Starts the stand-in RFC 3161 timestamp authority for tests (an HTTP wrapper around
# `openssl ts -reply`, see Program.cs). Makes a fresh test PKI under STATE_DIR/tsa with Debian's
# openssl (root CA P-256, TSA leaf with critical timeStamping-only EKU), writes the root PEM to
# STATE_DIR/tsa/root.pem, starts the already-built wrapper on 127.0.0.1:8318 in the background,
# writes its pid to STATE_DIR/tsa.pid and returns once it answers.
# Usage: stubs/tsa/up.sh STATE_DIR   (build first: dotnet build Altevio.slnx)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=$(mkdir -p "$1" && cd "$1" && pwd)
port=8318
# Debian's openssl and the wrapper run without the OpenSSL 3.5 libraries.
unset LD_LIBRARY_PATH
dll=$(ls -t "$here"/bin/*/net10.0/Tsa.dll 2>/dev/null | head -n 1)
[ -n "$dll" ] || { echo "stubs/tsa: Tsa.dll not built (run dotnet build Altevio.slnx)" >&2; exit 1; }

dir="$state/tsa"
rm -rf "$dir"
mkdir -p "$dir"
cd "$dir"
# openssl's chatter goes to pki.log, shown only when a step fails.
quiet() { "$@" 2>>pki.log || { cat pki.log >&2; return 1; }; }
quiet openssl req -x509 -new -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -sha256 -days 3650 \
    -subj "/O=Altevio Tests/CN=Altevio Test TSA Root" -keyout root.key -out root.pem \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
quiet openssl req -new -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -sha256 \
    -subj "/O=Altevio Tests/CN=Altevio Test TSA" -keyout tsa.key -out tsa.csr
cat > leaf.ext <<'EXT'
basicConstraints = critical,CA:FALSE
keyUsage = critical,digitalSignature,nonRepudiation
extendedKeyUsage = critical,timeStamping
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
EXT
quiet openssl x509 -req -in tsa.csr -CA root.pem -CAkey root.key -set_serial 0x$(openssl rand -hex 8) \
    -sha256 -days 825 -extfile leaf.ext -out tsa.pem
echo 01 > serial
cat > ts.cnf <<CNF
[ tsa ]
default_tsa = altevio_test_tsa

[ altevio_test_tsa ]
dir = $dir
serial = \$dir/serial
crypto_device = builtin
signer_cert = \$dir/tsa.pem
certs = \$dir/root.pem
signer_key = \$dir/tsa.key
signer_digest = sha256
default_policy = 1.2.3.4.1
other_policies = 1.2.3.4.5
digests = sha256, sha384, sha512
accuracy = secs:1
ordering = no
tsa_name = yes
ess_cert_id_chain = no
ess_cert_id_alg = sha256
CNF

# Something already answering there would take the tests' requests in place of this wrapper.
if curl -s -o /dev/null --data probe "http://127.0.0.1:$port/"; then
    echo "stubs/tsa: 127.0.0.1:$port is already in use" >&2; exit 1
fi
cd "$state"
nohup dotnet "$dll" "$dir/ts.cnf" "http://127.0.0.1:$port/" >"$state/tsa.log" 2>&1 </dev/null &
echo $! > "$state/tsa.pid"
for _ in $(seq 1 100); do
    code=$(curl -s -o /dev/null -w '%{http_code}' -H 'Content-Type: text/plain' --data probe "http://127.0.0.1:$port/" || true)
    [ "$code" = 415 ] && exit 0
    kill -0 "$(cat "$state/tsa.pid")" 2>/dev/null || { echo "stubs/tsa: wrapper exited" >&2; cat "$state/tsa.log" >&2; exit 1; }
    sleep 0.2
done
echo "stubs/tsa: no answer on 127.0.0.1:$port" >&2
exit 1

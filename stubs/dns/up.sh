#!/usr/bin/env bash
# DNS stand-in: a private DNSSEC-signed test hierarchy served by BIND 9 on loopback, made afresh in
# STATE/dns. An authoritative named on 127.0.0.2:53 serves ".", "example." (signed) and its
# children signed.example (signed), plain.example (unsigned, no DS) and broken.example (signed,
# then its TXT data altered so the signatures fail). A validating named answers DNS over HTTPS
# on 127.0.0.1:443 (/dns-query) with a TLS certificate for the three resolver names from a test
# CA (STATE/dns/ca.pem). Writes the pids to STATE/dns-auth.pid and STATE/dns-doh.pid and returns
# once DoH answers. Run inside stubs/start.sh's namespace, without the OpenSSL 3.5 library path.
# Usage: stubs/dns/up.sh STATE
set -euo pipefail
d=$1/dns
mkdir -p "$d/keys"
cd "$d"

# DnsTxtRecord of stubs/dns/test-key.pem, and RevocationTxtRecord().
key='v=ALTEVIO1; a=mldsa87; ph=wa35waPLwFBLSJtuwiegzdPNG1kexipQ+8UH4qEtbI2E6lRQilCMIBmGEt4dF6v/raogERVBm8Tf9bMhv+Qx3A=='
revoked='v=ALTEVIO1; a=mldsa87; ph='

zone() {  # zone ORIGIN NS-NAME RECORDS...
  printf '$TTL 300\n%s SOA %s hostmaster.%s 1 3600 600 86400 300\n%s NS %s\n' "$1" "$2" "$2" "$1" "$2"
  shift 2; printf '%s\n' "$@"
}
sign() {  # sign ORIGIN: KSK and ZSK, then the signed zone and its dsset- file
  dnssec-keygen -q -K keys -a ECDSAP256SHA256 -f KSK "$1" >/dev/null
  dnssec-keygen -q -K keys -a ECDSAP256SHA256 "$1" >/dev/null
  dnssec-signzone -q -S -K keys -d . -o "$1" -f "$1signed" "$1zone" >/dev/null
}

for z in signed broken; do
  zone "$z.example." ns.example. "key._altevio TXT \"$key\"" "gone._altevio TXT \"$revoked\"" > "$z.example.zone"
  sign "$z.example."
done
sed -i 's/"v=ALTEVIO1;/"v=ALTEVIO1 ;/' broken.example.signed
zone plain.example. ns.example. "key._altevio TXT \"$key\"" > plain.example.signed
{ zone example. ns.example. 'ns A 127.0.0.2' 'signed NS ns' 'plain NS ns' 'broken NS ns'
  cat dsset-signed.example. dsset-broken.example.; } > example.zone
sign example.
{ zone . ns. 'ns. A 127.0.0.2' 'example. NS ns.example.' 'ns.example. A 127.0.0.2'; cat dsset-example.; } > .zone
sign .
printf '. NS ns.\nns. A 127.0.0.2\n' > root.hint
anchor=$(awk '/^[^;]/ { for (i = 1; $i != "DNSKEY"; i++); if ($(i + 1) == 257) { k = ""
  for (j = i + 4; j <= NF; j++) k = k $j; print $(i + 1), $(i + 2), $(i + 3), "\"" k "\"" } }' keys/K.+013+*.key)

openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout ca.key -out ca.pem -days 2 \
  -subj "/CN=Test CA of the DNS stand-in" -addext basicConstraints=critical,CA:TRUE \
  -addext keyUsage=critical,keyCertSign 2>/dev/null
openssl req -new -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout tls.key -out tls.csr \
  -subj /CN=cloudflare-dns.com 2>/dev/null
openssl x509 -req -in tls.csr -CA ca.pem -CAkey ca.key -set_serial "0x$(openssl rand -hex 8)" -days 2 -out tls.pem \
  -extfile <(printf 'subjectAltName=DNS:cloudflare-dns.com,DNS:dns.google,DNS:dns.quad9.net\nextendedKeyUsage=serverAuth\n') 2>/dev/null

common='pid-file none; session-keyfile none; listen-on-v6 { none; };'
cat > auth.conf <<EOF
options { directory "$d"; $common listen-on port 53 { 127.0.0.2; }; recursion no; dnssec-validation no; };
controls { };
zone "." { type primary; file ".signed"; };
zone "example" { type primary; file "example.signed"; };
zone "signed.example" { type primary; file "signed.example.signed"; };
zone "plain.example" { type primary; file "plain.example.signed"; };
zone "broken.example" { type primary; file "broken.example.signed"; };
EOF
mkdir -p doh
cat > doh.conf <<EOF
options { directory "$d/doh"; $common listen-on port 443 tls local http local { 127.0.0.1; };
  recursion yes; dnssec-validation yes; };
controls { };
tls local { cert-file "$d/tls.pem"; key-file "$d/tls.key"; };
http local { endpoints { "/dns-query"; }; };
trust-anchors { . static-key $anchor; };
zone "." { type hint; file "$d/root.hint"; };
EOF
named -4 -g -c "$d/auth.conf" > auth.log 2>&1 & echo $! > "$1/dns-auth.pid"
named -4 -g -c "$d/doh.conf" > doh.log 2>&1 & echo $! > "$1/dns-doh.pid"
for _ in $(seq 100); do
  dig +https +dnssec +tries=1 +time=1 @127.0.0.1 key._altevio.signed.example TXT 2>/dev/null | grep -q 'flags:.* ad' && exit 0
  sleep 0.1
done
echo "DNS stand-in did not answer; see $d/*.log" >&2
exit 1

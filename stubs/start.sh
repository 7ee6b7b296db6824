#!/usr/bin/env bash
# Start of the project's stand-ins. Outside: builds everything (restores need the registry, so this
# comes first) and finds OpenSSL 3.5 for .NET's ML-DSA. Then, inside a private network and mount
# namespace (only loopback; a test hosts file over /etc/hosts): starts the DNS stand-in
# (stubs/dns/up.sh) and the TSA stand-in (stubs/tsa/up.sh), exports what callers
# need, runs the given command, stops what it started and exits with the command's status.
# Usage: stubs/start.sh COMMAND [ARGS...]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
if [ -z "${ALTEVIO_STUBS_LIB:-}" ]; then
  lib=$("$root/.ci/openssl.sh")
  dotnet build "$root/Altevio.slnx" >&2
  ALTEVIO_STUBS_LIB=$lib exec unshare -m -n "$0" "$@"
fi
lib=$ALTEVIO_STUBS_LIB
unset ALTEVIO_STUBS_LIB
ip link set lo up
ip addr add 127.0.0.2/8 dev lo
state=$(mktemp -d)
stop() {
  set +e
  for f in "$state"/*.pid; do [ -e "$f" ] && kill "$(cat "$f")" 2>/dev/null; done
  for _ in $(seq 50); do
    alive=0
    for f in "$state"/*.pid; do [ -e "$f" ] && kill -0 "$(cat "$f")" 2>/dev/null && alive=1; done
    [ $alive = 0 ] && break
    sleep 0.1
  done
  rm -rf "$state"
}
trap stop EXIT
trap 'exit 130' INT TERM
printf '127.0.0.1 localhost\n127.0.0.1 cloudflare-dns.com dns.google dns.quad9.net plain.example\n' > "$state/hosts"
mount --bind "$state/hosts" /etc/hosts
env -u LD_LIBRARY_PATH "$root/stubs/dns/up.sh" "$state"
"$root/stubs/tsa/up.sh" "$state"
export ALTEVIO_TSA_URL=http://127.0.0.1:8318/ ALTEVIO_TSA_ROOT="$state/tsa/root.pem"
mkdir "$state/certs"
export SSL_CERT_FILE="$state/dns/ca.pem" SSL_CERT_DIR="$state/certs"
unset http_proxy https_proxy all_proxy no_proxy HTTP_PROXY HTTPS_PROXY ALL_PROXY NO_PROXY
export LD_LIBRARY_PATH="$lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
set +e
"$@"
exit $?

#!/usr/bin/env bash
# Start of the project's stand-ins: builds everything (restores need the registry, so this comes
# first), puts OpenSSL 3.5 on the library path for .NET's ML-DSA, runs the given command and
# stops what it started. Usage: stubs/start.sh COMMAND [ARGS...]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
lib=$("$root/.ci/openssl.sh")
dotnet build "$root/Altevio.slnx" >&2
export LD_LIBRARY_PATH="$lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
"$@"

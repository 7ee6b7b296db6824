#!/usr/bin/env bash
# Builds OpenSSL 3.5 (Debian 13's source package) into a private prefix for .NET's MLDsa,
# which on Linux needs OpenSSL 3.5 or later. Skips the build when the prefix already holds it.
# Prints the prefix's lib folder; callers put it on LD_LIBRARY_PATH.
set -euo pipefail
prefix=${ALTEVIO_OPENSSL:-${HOME:-/root}/.cache/altevio/openssl-3.5}
version=${ALTEVIO_OPENSSL_VERSION:-3.5.7-1~deb13u2}
if [ -e "$prefix/lib/libssl.so.3" ] && [ -e "$prefix/lib/libcrypto.so.3" ]; then
  echo "$prefix/lib"; exit 0
fi
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/lists/partial" "$work/cache/archives/partial"
uris=$(sed -n 's/^URIs:[[:space:]]*//p' /etc/apt/sources.list.d/debian.sources | head -n1)
echo "deb-src $uris trixie main" > "$work/sources.list"
apt_opts=(-o Dir::Etc::SourceList="$work/sources.list" -o Dir::Etc::SourceParts=/dev/null
  -o Dir::State::Lists="$work/lists" -o Dir::Cache="$work/cache" -o APT::Sandbox::User=root)
apt-get "${apt_opts[@]}" update >&2
( cd "$work" && apt-get "${apt_opts[@]}" source --download-only "openssl=$version" >&2 )
tar -xf "$(ls "$work"/openssl_*.orig.tar.* | grep -v "\.asc$")" -C "$work"
src=$(find "$work" -maxdepth 1 -type d -name 'openssl-*' | head -n1)
( cd "$src" && ./Configure --prefix="$prefix" --libdir=lib shared no-tests no-docs no-apps >&2 \
  && make -j"$(nproc)" build_libs >&2 && make install_dev >&2 )
echo "$prefix/lib"

#!/bin/sh
# Builds the newmemory.dll stand-in into each output folder given (default bin and tests/bin),
# lists its SHA-256 in trusted.sha256 for the WinVerifyTrust stand-in, and writes stubs.conf
# with a fresh api key and JWT secret for the API stand-in unless one is there.
set -e
cd "$(dirname "$0")/../.."
for dir in "${@:-bin tests/bin}"; do
  for out in $dir; do
    mkdir -p "$out"
    cc -shared -fPIC -O2 -o "$out/newmemory.dll" stubs/newmemory/newmemory.c -ldl
    sha256sum "$out/newmemory.dll" | cut -d' ' -f1 > "$out/trusted.sha256"
    [ -f "$out/stubs.conf" ] || printf 'api_key=%s\njwt_secret=%s\n' "$(head -c 16 /dev/urandom | od -An -tx1 | tr -d ' \n')" "$(head -c 32 /dev/urandom | od -An -tx1 | tr -d ' \n')" > "$out/stubs.conf"
  done
done

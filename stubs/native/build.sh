#!/bin/sh
# Builds the native stand-ins with cc into each output folder given (default bin and tests/bin):
# newmemory.dll, listed by SHA-256 in trusted.sha256 for the WinVerifyTrust stand-in, with
# stubs.conf holding a fresh api key and JWT secret for the API stand-in unless one is there; and
# winapi.c as winapi.dll, which DebugConsole.dll.config maps kernel32.dll to (mono's own map of
# kernel32 would win otherwise), and as user32.dll and User32.dll (mono takes the names as written).
set -e
cd "$(dirname "$0")/../.."
for out in ${@:-bin tests/bin}; do
  mkdir -p "$out"
  cc -shared -fPIC -O2 -o "$out/newmemory.dll" stubs/native/newmemory.c -ldl
  sha256sum "$out/newmemory.dll" | cut -d' ' -f1 > "$out/trusted.sha256"
  [ -f "$out/stubs.conf" ] || printf 'api_key=%s\njwt_secret=%s\n' "$(head -c 16 /dev/urandom | od -An -tx1 | tr -d ' \n')" "$(head -c 32 /dev/urandom | od -An -tx1 | tr -d ' \n')" > "$out/stubs.conf"
  cc -shared -fPIC -O2 -o "$out/winapi.dll" stubs/native/winapi.c
  cp "$out/winapi.dll" "$out/user32.dll"
  cp "$out/winapi.dll" "$out/User32.dll"
done

#!/bin/sh
# Builds the Windows DLL stand-ins: each <name>.c here (except ortak.c, linked into each) into
# lib/lib<name>.so, which Mono finds for [DllImport("<name>.dll")] with LD_LIBRARY_PATH=stubs/lib.
set -e
cd "$(dirname "$0")"
mkdir -p lib
for c in *.c; do
    [ "$c" = ortak.c ] && continue
    gcc -shared -fPIC -O2 -Wall -o "lib/lib${c%.c}.so" "$c" ortak.c
done

#!/bin/sh
# Builds libwinapi.so, the test-only stand-in for kernel32, shlwapi and winmm (see winapi.c),
# into the folder given as the first argument.
set -e
out="${1:?usage: build.sh <output folder>}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libwinapi.so" "$(dirname "$0")/winapi.c"

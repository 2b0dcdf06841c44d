#!/usr/bin/env bash
# Builds the native stand-ins as 64-bit Windows DLLs into stubs/native/bin/ with Debian's
# mingw-w64 cross compiler (package gcc-mingw-w64-x86-64).
set -e
cd "$(dirname "$0")"
mkdir -p bin
cc=x86_64-w64-mingw32-gcc
$cc -shared -O2 -Wl,--kill-at -o bin/ffmpeg_peldavio.dll ffmpeg_peldavio.c
for i in 1 2 3; do
	$cc -shared -O2 -Wl,--kill-at -o bin/MediaRenderer$i.dll MediaRenderer.c
done

#!/bin/sh
# Stands in for the Windows libraries user32.dll and TMAddressBook32.dll: builds their C
# stand-ins into <outdir> as libuser32.so and libTMAddressBook32.so, the names Mono probes
# for [DllImport("user32.dll")] / [DllImport("TMAddressBook32.dll")] in the directory of the
# assembly that declares them (put them beside DalvoNix.dll).
set -e
out=${1:?usage: build.sh <outdir>}
src=$(dirname "$0")
mkdir -p "$out"
cc -shared -fPIC -o "$out/libuser32.so" "$src/user32.c"
cc -shared -fPIC -o "$out/libTMAddressBook32.so" "$src/TMAddressBook32.c"

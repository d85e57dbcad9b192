#!/usr/bin/env bash
# Starts the KC501 device stand-in and the program beside it (under Mono; needs a display, e.g.
# xvfb-run -a bash run.sh). Arguments go to the stand-in: [port] [firmware major.minor] [fpga major.minor].
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/ptyshim/libptyshim.so stubs/ptyshim/ptyshim.c -ldl
dotnet build src -v q -nologo
dotnet build stubs/KC501Device -v q -nologo
out=src/bin/Debug/net48
cp stubs/KC501Device/bin/Debug/net48/KC501Device.exe "$out/"
cd "$out"
mono KC501Device.exe "$@" &
device=$!
trap 'kill $device; rm -f COM3' EXIT
sleep 1
LD_PRELOAD="$OLDPWD/stubs/ptyshim/libptyshim.so" MONO_IOMAP=all mono KC501Studio.exe

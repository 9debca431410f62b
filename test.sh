#!/usr/bin/env bash
# Builds everything and runs the tests, the serial ones over socat ptys with the ptymodem shim.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptymodem/ptymodem.so stubs/ptymodem/ptymodem.c -ldl
dotnet build PosInterface.sln
LD_PRELOAD="$PWD/stubs/ptymodem/ptymodem.so" dotnet test PosInterface.sln --no-build "$@"

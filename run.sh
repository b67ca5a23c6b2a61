#!/bin/sh
# Starts 2do's tray here: builds it, lays out its app folder in build/local with the stand-ins of stubs/, and runs
# it under Mono. ./run.sh [ARGS]; without a display: xvfb-run -a ./run.sh [ARGS]. ./test.sh sources it with setup_only set
# (after its builds, as NuGet would keep its caches in XDG_DATA_HOME, here stubs/).
set -e
root=$(cd "$(dirname "$0")" && pwd)
app=$root/build/local
dotnet build "$root/src/distribution/tray" -o "$app/tray" -nologo -v q
command -v node > "$app/tray/node-path.txt"
cp "$root/stubs/server.mjs" "$app/server.mjs"
gcc -shared -fPIC -o "$app/libuser32.so" "$root/stubs/win32.c"
export LD_LIBRARY_PATH="$app${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" LD_PRELOAD="$app/libuser32.so" XDG_DATA_HOME="$root/stubs"
[ -n "$setup_only" ] || exec mono "$app/tray/TwoDoTray.exe" "$@"

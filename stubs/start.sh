#!/usr/bin/env bash
# Start command. Builds the launcher into build/app, lays beside it what it looks for there
# (server/main.py, the bundled runtime link, the user32/kernel32 stand-in libraries), puts the
# chrome.exe stand-in where the launcher looks for a per-user Chrome, and runs the launcher under
# mono, on a new Xvfb display when DISPLAY is unset.
#   --layout  build and lay out only, do not start
#   --chrome  only put chrome.exe into ${XDG_DATA_HOME:-$HOME/.local/share} (tests, each with its own)
set -e
cd "$(dirname "$0")/.."
APP=build/app

place_chrome() {
    local dir="${XDG_DATA_HOME:-$HOME/.local/share}/Google/Chrome/Application"
    mkdir -p "$dir"
    cp stubs/chrome.exe "$dir/chrome.exe"
    chmod +x "$dir/chrome.exe"
}

if [ "$1" = "--chrome" ]; then place_chrome; exit 0; fi

dotnet build src -o "$APP" -nologo -v q
mkdir -p "$APP/server" "$APP/runtime/python"
cp stubs/server/main.py "$APP/server/main.py"
# The interpreter itself, not a wrapper such as a pyenv shim that reads its own name.
ln -sfn "$(python3 -c 'import os, sys; print(os.path.realpath(sys.executable))')" "$APP/runtime/python/python.exe"
gcc -shared -fPIC -O2 -o "$APP/libuser32.so" stubs/win32/user32.c -lX11
gcc -shared -fPIC -O2 -o "$APP/libkernel32.so" stubs/win32/kernel32.c
# Mono's own config maps kernel32.dll to itself; the exe's config points it at the stand-in.
grep -q libkernel32 "$APP/ElysiumLauncher.exe.config" ||
    sed -i 's#</configuration>#  <dllmap dll="i:kernel32.dll" target="libkernel32.so" />\n</configuration>#' "$APP/ElysiumLauncher.exe.config"
place_chrome
if [ "$1" = "--layout" ]; then exit 0; fi

if [ -z "$DISPLAY" ]; then
    n=90
    while [ -e "/tmp/.X$n-lock" ] || [ -e "/tmp/.X11-unix/X$n" ]; do n=$((n + 1)); done
    Xvfb ":$n" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
    XVFB_PID=$!
    trap 'kill "$XVFB_PID" 2>/dev/null' EXIT
    export DISPLAY=":$n"
    for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
fi
mono "$APP/ElysiumLauncher.exe" "$@"

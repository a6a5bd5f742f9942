#!/usr/bin/env bash
# Starts the Landador starter here, under Mono, with what it needs from stubs/: a WoW folder made
# for this run (with the game stand-in as _forever_/Wow.exe), the user32 stand-in beside the
# program, and the website stand-in at http://127.0.0.1:$PORT serving stubs/example, zipped.
# STARTER_VERSION=1.7.0 also serves this build as a newer starter.
# Further arguments go to the starter (--test, --spielen, --bild shot.png, ...).
# Without a DISPLAY it runs under xvfb-run.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8765}
run=$(mktemp -d /tmp/landador-run.XXXXXX)
dotnet build -v q -nologo Landador.csproj >/dev/null
dotnet build -v q -nologo stubs/website/LandadorWebsite.csproj >/dev/null
mkdir -p "$run/app" "$run/served" "$run/wow/World of Warcraft/_forever_"
cp bin/Debug/net48/Landador-Starter.exe "$run/app/"
gcc -shared -fPIC -o "$run/app/libuser32.so" stubs/user32.c
gcc -o "$run/wow/World of Warcraft/_forever_/Wow.exe" stubs/wow.c

# Each add-on folder becomes <Name>-<Version>.zip, the version taken from its .toc.
for a in stubs/example/*/; do
  name=$(basename "$a")
  ver=$(sed -n 's/^## *Version: *\([0-9.]*\).*/\1/p' "$a/$name.toc")
  (cd stubs/example && python3 -m zipfile -c "$run/served/$name-$ver.zip" "$name")
done
cp stubs/example/addon-feed.lua "$run/served/"
[ -z "${STARTER_VERSION:-}" ] || cp bin/Debug/net48/Landador-Starter.exe "$run/served/Landador-Starter-$STARTER_VERSION.exe"

mono stubs/website/bin/Debug/net48/LandadorWebsite.exe "$run/served" "$PORT" > "$run/website.log" 2>&1 &
site=$!
trap 'kill $site 2>/dev/null' EXIT
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 0.1; done
echo "Lauf-Ordner: $run"
x=(); [ -n "${DISPLAY:-}" ] || x=(xvfb-run -a)
# After a self-update the starter restarts itself: the website stays until that one has ended too.
MONO_IOMAP=all "${x[@]}" bash -c 'e=$1/app/Landador-Starter.exe; shift; mono "$e" "$@"
  while grep -qszx "${e%.exe}[.]exe" /proc/[0-9]*/cmdline; do sleep 1; done' _ \
  "$run" --wow "$run/wow/World of Warcraft" --server "http://127.0.0.1:$PORT" "$@"

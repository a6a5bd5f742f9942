#!/usr/bin/env bash
# Starts the Landador starter here, under Mono, with what it needs from stubs/: a WoW folder made
# for this run and the website at http://127.0.0.1:$PORT. Further arguments go to the starter
# (--test, --spielen, --bild shot.png, ...). Without a DISPLAY it runs under xvfb-run.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8765}
run=$(mktemp -d /tmp/landador-run.XXXXXX)
dotnet build -v q -nologo Landador.csproj >/dev/null
mkdir -p "$run/app" "$run/wow/World of Warcraft/_forever_"
cp bin/Debug/net48/Landador-Starter.exe "$run/app/"
echo "Lauf-Ordner: $run"
x=(); [ -n "${DISPLAY:-}" ] || x=(xvfb-run -a)
MONO_IOMAP=all "${x[@]}" mono "$run/app/Landador-Starter.exe" --wow "$run/wow/World of Warcraft" \
  --server "http://127.0.0.1:$PORT" "$@"

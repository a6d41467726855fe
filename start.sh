#!/bin/bash
# Starts the launcher as a user would: builds it, lays out LAYOUT (launcher/, app/, start/), serves
# SERVER_FOLDER with the update server stand-in and runs miritra.exe under Mono; stops the server after.
# Usage: ./start.sh SERVER_FOLDER [LAYOUT]   (LAYOUT defaults to ./run)
set -e
here=$(cd "$(dirname "$0")" && pwd)
server=$(cd "$1" && pwd)
layout=${2:-$here/run}
dotnet build "$here/miritra.csproj" -o "$layout/launcher"
cp "$here/stubs/7za.exe" "$layout/launcher/"
mkdir -p "$layout/app" "$layout/start"
python3 "$here/stubs/update_server.py" "$server" &
trap "kill $!" EXIT
export MONO_IOMAP=all PATH="$here/stubs:$PATH"
if [ -n "$DISPLAY" ]; then
    mono "$layout/launcher/miritra.exe"
else
    xvfb-run -a mono "$layout/launcher/miritra.exe"
fi

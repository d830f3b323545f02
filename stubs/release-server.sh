#!/usr/bin/env bash
# Stand-in for the release server, which is another program: builds the stand-in app (stubs/app),
# packs it into a zip, writes version.json pointing zipUrl at that zip, and serves both on 127.0.0.1.
# Usage: bash stubs/release-server.sh [version, default 1.0.0] [port, default 8765]
set -euo pipefail
version=${1:-1.0.0}
port=${2:-8765}
here=$(cd "$(dirname "$0")" && pwd)
out=$(mktemp -d)
dotnet build "$here/app" -o "$out/build" >/dev/null
(cd "$out/build" && python3 -m zipfile -c "$out/app-$version.zip" RallaNiaLightningLynk.exe)
cat > "$out/version.json" <<JSON
{"version": "$version", "zipUrl": "http://127.0.0.1:$port/app-$version.zip", "notes": "stand-in release $version"}
JSON
echo "serving version $version at http://127.0.0.1:$port/version.json"
cd "$out" && exec python3 -m http.server "$port" --bind 127.0.0.1

#!/bin/bash
# Stand-in for the update server (not reachable here). Builds the installer stand-in into www/,
# writes www/feed.json offering it as version $1 (default 9.0.0) of "server" with its SHA-256,
# points the program in $2 (default src/bin/Debug/net48) at that feed through update.json, then
# serves www/ on 127.0.0.1:$PORT (default 8765) with a plain static file server until stopped.
set -e
here=$(cd "$(dirname "$0")" && pwd)
version=${1:-9.0.0}
bin=${2:-$here/../../src/bin/Debug/net48}
port=${PORT:-8765}
mkdir -p "$here/www"
mcs -out:"$here/www/cablink-server-setup.exe" "$here/Installer.cs"
sha=$(sha256sum "$here/www/cablink-server-setup.exe" | cut -d' ' -f1)
printf '{"server": {"version": "%s", "url": "cablink-server-setup.exe", "sha256": "%s"}}\n' \
    "$version" "$sha" > "$here/www/feed.json"
printf '{"feed": "http://127.0.0.1:%s/feed.json"}\n' "$port" > "$bin/update.json"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$here/www"

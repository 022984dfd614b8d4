#!/usr/bin/env bash
# Start command: builds what is missing, starts the game server's stand-in (stubs/GameServer) on
# 127.0.0.1, points the game's settings.json at it, runs the game under Mono and stops the
# stand-in when the game exits. Usage: bash stubs/run.sh [port]   (default 37534)
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${1:-37534}"
GAME=src/bin/Debug/net48/GEO_DASH.exe
SERVER=stubs/GameServer/bin/Debug/net48/GameServer.exe
[ -f "$GAME" ] && [ -f "$SERVER" ] || dotnet build stubs/GameServer
mono "$SERVER" "$PORT" stubs/images &
SERVER_PID=$!
trap 'kill $SERVER_PID 2>/dev/null || true' EXIT
DATA="${XDG_CONFIG_HOME:-$HOME/.config}/Syvifen/Geo Dash/assets"
mkdir -p "$DATA"
python3 - "$DATA/settings.json" "$PORT" <<'PY'
import json, os, sys
path, port = sys.argv[1], int(sys.argv[2])
s = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
s.update(ServerHost="127.0.0.1", ServerPort=port, SiteUrl="http://127.0.0.1:%d/" % port)
json.dump(s, open(path, "w", encoding="utf-8"), ensure_ascii=False, indent=2)
PY
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break
  sleep 0.2
done
mono "$GAME"

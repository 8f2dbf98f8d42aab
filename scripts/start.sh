#!/usr/bin/env bash
# Starts the server for use: MariaDB and Redis (services.sh), the build, fastcgi-mono-server4 and
# nginx on 127.0.0.1:8080. scripts/stop.sh stops them all.
set -e
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/.run"
. "$ROOT/scripts/services.sh"

dotnet build "$ROOT/src/Md5LuckyDice.Server.csproj" -nologo -v q
dotnet build-server shutdown >/dev/null 2>&1 || true

if [ ! -f "$RUN/fastcgi.pid" ] || ! kill -0 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null; then
  MONO_THREADS_PER_CPU=50 nohup fastcgi-mono-server4 --applications=/:"$ROOT/src" \
    --socket=tcp:127.0.0.1:9100 >"$RUN/fastcgi.log" 2>&1 &
  echo $! >"$RUN/fastcgi.pid"
fi
mkdir -p "$RUN/nginx"
[ -f "$RUN/nginx/nginx.pid" ] && kill -0 "$(cat "$RUN/nginx/nginx.pid")" 2>/dev/null ||
  nginx -p "$RUN/nginx/" -c "$ROOT/scripts/nginx.conf"

for i in $(seq 120); do
  curl -sf http://127.0.0.1:8080/api/Md5LuckyDice/GetCCU >/dev/null && break
  sleep 1
done
curl -sf http://127.0.0.1:8080/api/Md5LuckyDice/GetCCU >/dev/null || { echo "server did not answer; see $RUN/fastcgi.log" >&2; exit 1; }
echo "Server running at http://127.0.0.1:8080/ (hub at /signalr)"

#!/usr/bin/env bash
# Stops what start.sh and services.sh started.
RUN="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/.run"
[ -f "$RUN/nginx/nginx.pid" ] && kill "$(cat "$RUN/nginx/nginx.pid")" 2>/dev/null
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null
redis-cli -p 6380 shutdown nosave >/dev/null 2>&1
[ -f "$RUN/mysqld.pid" ] && kill "$(cat "$RUN/mysqld.pid")" 2>/dev/null
rm -f "$RUN/fastcgi.pid"
true

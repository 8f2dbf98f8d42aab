#!/usr/bin/env bash
# Builds and runs all tests from a clean checkout: starts MariaDB, Redis and the server on a fresh
# database, runs the xunit project, then stops everything.
set -e
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/.run"
. "$ROOT/scripts/services.sh"
mariadb --socket="$RUN/mysqld.sock" -uroot -e "DROP DATABASE md5luckydice"
mariadb --socket="$RUN/mysqld.sock" -uroot < "$ROOT/db/schema.sql"
redis-cli -p 6380 flushall >/dev/null
trap 'bash "$ROOT/scripts/stop.sh"' EXIT
bash "$ROOT/scripts/start.sh"
dotnet test "$ROOT/tests/Md5LuckyDice.Tests.csproj" -nologo 2>&1 | tee "$RUN/test.log"
status=${PIPESTATUS[0]}
dotnet build-server shutdown >/dev/null 2>&1 || true
exit $status

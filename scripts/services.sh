#!/usr/bin/env bash
# Installs what is missing from Debian's packages, starts MariaDB and Redis on 127.0.0.1 with
# their data under .run/, and loads db/schema.sql. Sourced by start.sh and test.sh.
set -e
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/.run"
mkdir -p "$RUN"

need=""
for p in mono-complete mono-fastcgi-server4 nginx mariadb-server redis-server curl; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi

if ! mariadb-admin --socket="$RUN/mysqld.sock" ping >/dev/null 2>&1; then
  if [ ! -d "$RUN/mysql/mysql" ]; then
    mariadb-install-db --user=root --datadir="$RUN/mysql" --auth-root-authentication-method=normal >/dev/null
  fi
  mariadbd --user=root --datadir="$RUN/mysql" --socket="$RUN/mysqld.sock" --pid-file="$RUN/mysqld.pid" \
    --bind-address=127.0.0.1 --port=3307 --log-error="$RUN/mysqld.log" --skip-log-bin >/dev/null 2>&1 &
  for i in $(seq 60); do mariadb-admin --socket="$RUN/mysqld.sock" ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb --socket="$RUN/mysqld.sock" -uroot < "$ROOT/db/schema.sql"

if ! redis-cli -p 6380 ping >/dev/null 2>&1; then
  redis-server --bind 127.0.0.1 --port 6380 --dir "$RUN" --save "" --daemonize yes --logfile "$RUN/redis.log" >/dev/null
  for i in $(seq 30); do redis-cli -p 6380 ping >/dev/null 2>&1 && break; sleep 1; done
fi

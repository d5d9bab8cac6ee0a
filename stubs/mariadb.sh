#!/usr/bin/env bash
# SQL Server's stand-in: starts MariaDB on 127.0.0.1:3306 without systemd (any user and password
# connect) and loads the service's tables and procedures (App_Data/Trafego.sql) into Trafego.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
D=${TRAFEGO_DB_DIR:-/tmp/trafego-db}
ping() { mariadb-admin --protocol=tcp -h127.0.0.1 -uanyone ping >/dev/null 2>&1; }
if ! ping; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  if [ ! -d "$D/mysql" ]; then
    mkdir -p "$D" && chown mysql:mysql "$D"
    mariadb-install-db --user=mysql --datadir="$D" --auth-root-authentication-method=normal --skip-test-db >/dev/null
  fi
  # NO_BACKSLASH_ESCAPES: string literals read as SQL Server reads them (the code's paths hold backslashes).
  setsid mariadbd --user=mysql --datadir="$D" --bind-address=127.0.0.1 --port=3306 --socket=/run/mysqld/mysqld.sock \
    --pid-file=/run/mysqld/mysqld.pid --skip-grant-tables --log-error="$D/err.log" \
    --sql-mode=STRICT_TRANS_TABLES,NO_ENGINE_SUBSTITUTION,NO_BACKSLASH_ESCAPES </dev/null >/dev/null 2>&1 &
  for i in $(seq 100); do ping && break; sleep 0.2; done
fi
mariadb --protocol=tcp -h127.0.0.1 -uanyone -e "CREATE DATABASE IF NOT EXISTS Trafego"
mariadb --protocol=tcp -h127.0.0.1 -uanyone Trafego < "$top/src/webApiRestPro/App_Data/Trafego.sql"

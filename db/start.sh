#!/usr/bin/env bash
# Starts a throw-away MariaDB for the tests and the example on 127.0.0.1, port 3366 (the settings
# file src/Dorneno.config points the application at it), in a fresh data directory, and loads the
# schema of the application (src/DornenoApp/Db/schema.sql) into the database "dorneno".
# Usage: db/start.sh        (start anew)   db/start.sh stop   (stop it)
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
dir=${DORNENO_DB_DIR:-/tmp/dorneno-mariadb}
port=${DORNENO_DB_PORT:-3366}
sock="$dir/mysqld.sock"

stop() {
    if [ -f "$dir/mysqld.pid" ]; then
        kill "$(cat "$dir/mysqld.pid")" 2>/dev/null || true
        for _ in $(seq 1 50); do
            [ -e "$dir/mysqld.pid" ] && kill -0 "$(cat "$dir/mysqld.pid" 2>/dev/null)" 2>/dev/null || break
            sleep 0.2
        done
    fi
}

stop
[ "${1:-}" = "stop" ] && exit 0

rm -rf "$dir"
mkdir -p "$dir/data"
mariadb-install-db --no-defaults --datadir="$dir/data" --user=root --auth-root-authentication-method=socket > "$dir/install.log" 2>&1
nohup mariadbd --no-defaults --user=root --datadir="$dir/data" --socket="$sock" --pid-file="$dir/mysqld.pid" \
    --bind-address=127.0.0.1 --port="$port" --skip-name-resolve --log-error="$dir/error.log" > /dev/null 2>&1 &
for _ in $(seq 1 100); do
    mariadb-admin --no-defaults --socket="$sock" -uroot ping > /dev/null 2>&1 && break
    sleep 0.2
done
mariadb --no-defaults --socket="$sock" -uroot <<SQL
CREATE DATABASE dorneno CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER 'dorneno'@'127.0.0.1' IDENTIFIED BY 'dorneno';
GRANT ALL PRIVILEGES ON dorneno.* TO 'dorneno'@'127.0.0.1';
SQL
mariadb --no-defaults --socket="$sock" -uroot dorneno < "$here/src/DornenoApp/Db/schema.sql"
echo "MariaDB runs on 127.0.0.1:$port (data in $dir)"

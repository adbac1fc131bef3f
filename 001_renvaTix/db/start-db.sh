#!/usr/bin/env bash
# Starts a private MariaDB on 127.0.0.1:3307 with its data in the folder given (made when
# missing) and loads renvaTix.sql into a new database renvaTix. Stop it with
#   kill "$(cat <folder>/mariadbd.pid)"
set -eu
data="$(mkdir -p "$1" && cd "$1" && pwd)"
db="$(cd "$(dirname "$0")" && pwd)"
mariadb-install-db --no-defaults --datadir="$data/data" --auth-root-authentication-method=normal --skip-test-db >"$data/install.log" 2>&1
mariadbd --no-defaults --datadir="$data/data" --port=3307 --bind-address=127.0.0.1 --socket="$data/mariadbd.sock" \
	--pid-file="$data/mariadbd.pid" --user="$(whoami)" --log-error="$data/mariadbd.err" 2>>"$data/mariadbd.err" &
for i in $(seq 60); do
	mariadb-admin --no-defaults -h 127.0.0.1 -P 3307 -u root ping >/dev/null 2>&1 && break
	sleep 1
done
mariadb --no-defaults -h 127.0.0.1 -P 3307 -u root -e "CREATE DATABASE renvaTix"
mariadb --no-defaults -h 127.0.0.1 -P 3307 -u root renvaTix < "$db/renvaTix.sql"
echo "MariaDB is up on 127.0.0.1:3307 with the renvaTix database (data in $data)"

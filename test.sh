#!/usr/bin/env bash
# Builds everything and runs every test. Mono's registry is pointed at a scratch folder and a
# private MariaDB (001_renvaTix/db/start-db.sh) is started for the run; both go after.
set -eu
cd "$(dirname "$0")"
export MONO_REGISTRY_PATH="$(mktemp -d)"
db="$(mktemp -d)"
stop() {
	[ -f "$db/mariadbd.pid" ] && kill "$(cat "$db/mariadbd.pid")" && while [ -f "$db/mariadbd.pid" ]; do sleep 1; done
	rm -rf "$MONO_REGISTRY_PATH" "$db"
}
trap stop EXIT
001_renvaTix/db/start-db.sh "$db"
dotnet build Program.sln
dotnet test Program.sln --no-build

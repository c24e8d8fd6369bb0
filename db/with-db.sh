#!/usr/bin/env bash
# Runs a command against a throwaway PostgreSQL on this machine (unix socket only, no TCP)
# holding a fresh empty database; EXAM_DB points the SQL Server stand-in at it.
# Usage: db/with-db.sh COMMAND [ARGS...]   The server and its files go when the command ends.
set -e
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
dir=$(mktemp -d /tmp/exam-pg.XXXXXX)
as_pg() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/sh -c "$1"; else sh -c "$1"; fi; }
if [ "$(id -u)" = 0 ]; then chown postgres "$dir"; fi
as_pg "$bin/initdb -D $dir/data -U postgres -A trust -E UTF8 --locale=C.UTF-8" >/dev/null
as_pg "$bin/pg_ctl -D $dir/data -l $dir/log -o '-p 5433 -k $dir -c listen_addresses=' -w start" >/dev/null
trap 'as_pg "$bin/pg_ctl -D $dir/data -m fast stop" >/dev/null; rm -rf "$dir"' EXIT
psql -q -h "$dir" -p 5433 -U postgres -d postgres -c "create database exam"
export EXAM_DB="Host=$dir;Port=5433;Username=postgres;Database=exam"
"$@"

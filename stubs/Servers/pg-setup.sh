#!/usr/bin/env bash
# PostgreSQL setup that stubs/Servers needs (used by run.sh and .ci/run): Debian's PostgreSQL installed when missing,
# its cluster running (SSL on as Debian sets it up), and the postgres role's password set to "postgres", which the
# stand-in's default Servers:PostgresAdmin uses to log in over TCP on 127.0.0.1:5432.
set -euo pipefail
sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    $sudo apt-get update -qq
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql
fi
if [ -z "$(pg_lsclusters -h)" ]; then
    $sudo pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -1)" main
fi
read -r ver name port status _ < <(pg_lsclusters -h | head -1)
[ "$status" = online ] || $sudo pg_ctlcluster "$ver" "$name" start -- -t 600
cd / && $sudo runuser -u postgres -- psql -q -p "$port" -c "ALTER USER postgres PASSWORD 'postgres'"

#!/usr/bin/env bash
# A private PostgreSQL cluster on a Unix socket in a temporary folder, run as user postgres, with
# metadata/schema.sql loaded; PostgreSQL is installed from Debian's package where it is missing.
#   scripts/db.sh test    builds and runs the tests on a new cluster, then stops it
#   scripts/db.sh start   starts one for the example and prints the setting to export
#   scripts/db.sh stop DIR
set -euo pipefail
cd "$(dirname "$0")/.."
if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

start() {
    dir=$(mktemp -d /tmp/crm-pg.XXXXXX)
    if [ "$(id -u)" = 0 ]; then chown postgres "$dir"; fi
    as_postgres "$bin/initdb" -D "$dir/data" -U postgres -A trust >/dev/null
    as_postgres "$bin/pg_ctl" -D "$dir/data" -l "$dir/data/log" -o "-k $dir -c listen_addresses=''" -w start >/dev/null
    as_postgres "$bin/psql" -h "$dir" -U postgres -q -v ON_ERROR_STOP=1 <metadata/schema.sql
    export CRM_DB="Host=$dir;Username=postgres;Database=postgres"
}
stop() { as_postgres "$bin/pg_ctl" -D "$1/data" -m fast -w stop >/dev/null; rm -rf "$1"; }

case "${1:-}" in
    test)
        start
        trap 'stop "$dir"' EXIT
        dotnet build Crm.slnx
        dotnet test Crm.slnx --no-build
        ;;
    start)
        start
        echo "export CRM_DB=\"$CRM_DB\""
        echo "# stop it with: scripts/db.sh stop $dir"
        ;;
    stop) stop "$2" ;;
    *) echo "usage: $0 test | start | stop DIR" >&2; exit 2 ;;
esac

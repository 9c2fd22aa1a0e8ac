#!/usr/bin/env bash
# Builds and runs the project on a PostgreSQL cluster of its own (127.0.0.1, port 54329), installing
# Mono and PostgreSQL when missing:
#   bash run.sh test                           build, then run the tests on a fresh test database
#   bash run.sh example COMPANY MEMBER [ARGS]  run the host example on the example database
set -euo pipefail
cd "$(dirname "$0")"
PGBIN=/usr/lib/postgresql/15/bin
PGDATA=${TAXCV_PGDATA:-/var/tmp/taxcv-pg}
PORT=54329
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
sql() { psql -h 127.0.0.1 -p $PORT -U postgres -v ON_ERROR_STOP=1 -q "$@"; }

if ! command -v mono >/dev/null || ! [ -x $PGBIN/initdb ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-runtime mono-devel postgresql >/dev/null
fi
if ! [ -f "$PGDATA/PG_VERSION" ]; then
    mkdir -p "$PGDATA" && { [ "$(id -u)" != 0 ] || chown postgres "$PGDATA"; }
    as_pg $PGBIN/initdb -D "$PGDATA" -U postgres --auth=trust >/dev/null
fi
ready() { $PGBIN/pg_isready -q -h 127.0.0.1 -p $PORT; }
pid=$(head -1 "$PGDATA/postmaster.pid" 2>/dev/null || true)
while ! ready && [ "$(cat /proc/${pid:-0}/comm 2>/dev/null)" = postgres ]; do sleep 1; done  # a server starting or stopping
if ! ready; then
    rm -f "$PGDATA/postmaster.pid" /tmp/.s.PGSQL.$PORT.lock  # left by a server that is gone
    as_pg $PGBIN/pg_ctl -D "$PGDATA" -l "$PGDATA/server.log" -o "-h 127.0.0.1 -p $PORT -k /tmp" -w start >/dev/null
fi

case "${1:-}" in
test)
    sql -d postgres -c "DROP DATABASE IF EXISTS taxcv_test" -c "CREATE DATABASE taxcv_test"
    sql -d taxcv_test -f stubs/schema.sql
    export TAXCV_DB="Host=127.0.0.1;Port=$PORT;Username=postgres;Database=taxcv_test"
    dotnet test tests ;;
example)
    shift
    if [ -z "$(sql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'taxcv'")" ]; then
        sql -d postgres -c "CREATE DATABASE taxcv"
        sql -d taxcv -f stubs/schema.sql -f stubs/example.sql
    fi
    dotnet build examples/Host -v q -nologo -clp:NoSummary >/dev/null
    export TAXCV_DB="Host=127.0.0.1;Port=$PORT;Username=postgres;Database=taxcv" TAXCV_CV_SECRET=${TAXCV_CV_SECRET:-cv01-client-secret}
    mono examples/Host/bin/Debug/net48/Host.exe "$@" ;;
*)
    sed -n '2,5p' "$0"; exit 2 ;;
esac

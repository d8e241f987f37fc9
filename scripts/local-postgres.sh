#!/usr/bin/env bash
# Starts (or stops) a throwaway PostgreSQL 15 cluster on 127.0.0.1 for tests and local runs.
# Usage: source scripts/local-postgres.sh start   -> exports VALVORIA_TEST_DB (and PGPORT)
#        scripts/local-postgres.sh stop
# initdb runs as the 'postgres' user, never as root.
PG_DIR="${PG_DIR:-/tmp/valvoria-pg}"
PGPORT="${PGPORT:-55432}"
PG_BIN="$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1)"
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
case "${1:-start}" in
  start)
    if [ ! -x "$PG_BIN/initdb" ]; then   # the client package alone has no server
      apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql-15 >/dev/null
      PG_BIN=/usr/lib/postgresql/15/bin
    fi
    if ! as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" status >/dev/null 2>&1; then
      rm -rf "$PG_DIR"; mkdir -p "$PG_DIR"
      [ "$(id -u)" = 0 ] && chown postgres "$PG_DIR"
      as_pg "$PG_BIN/initdb" -D "$PG_DIR" -U postgres --auth=trust -E UTF8 >/dev/null
      # A port already taken on this machine moves the cluster to the next free one.
      while (exec 3<>"/dev/tcp/127.0.0.1/$PGPORT") 2>/dev/null; do PGPORT=$((PGPORT + 1)); done
      as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" -l "$PG_DIR/log" -w -o "-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1" start >/dev/null \
        || { cat "$PG_DIR/log" >&2; return 1 2>/dev/null || exit 1; }
      psql -h 127.0.0.1 -p "$PGPORT" -U postgres -qc "create role valvoria login createdb password 'valvoria'"
      psql -h 127.0.0.1 -p "$PGPORT" -U postgres -qc "create database valvoria owner valvoria"
    fi
    PGPORT="$(sed -n 4p "$PG_DIR/postmaster.pid")"
    export PGPORT
    export VALVORIA_TEST_DB="Host=127.0.0.1;Port=$PGPORT;Database=valvoria;Username=valvoria;Password=valvoria"
    ;;
  stop)
    [ -n "$PG_BIN" ] && as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" -m fast stop >/dev/null 2>&1 || true
    ;;
esac

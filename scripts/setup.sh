#!/usr/bin/env bash
# Installs what the project needs from Debian (thrift-compiler, postgresql), starts PostgreSQL and,
# when the database is new, creates it with the schema and the line's configuration.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=""
command -v thrift >/dev/null || missing="$missing thrift-compiler"
command -v pg_lsclusters >/dev/null || missing="$missing postgresql"
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# A server that was killed leaves its socket's lock file, and the next start fails on it.
if pg_lsclusters -h | grep -q down; then rm -f /var/run/postgresql/.s.PGSQL.*.lock; fi
service postgresql start >/dev/null
until pg_isready -q -h 127.0.0.1; do sleep 1; done

admin() { runuser -u postgres -- psql -qtA -v ON_ERROR_STOP=1 -c "$1"; }
if [ -z "$(admin "select 1 from pg_roles where rolname = 'centralcontrol'")" ]; then
    admin "create role centralcontrol login password 'centralcontrol'"
fi
# centralcontrol for the program, centralcontrol_test for the tests, which empty its carts.
for db in centralcontrol centralcontrol_test; do
    if [ -z "$(admin "select 1 from pg_database where datname = '$db'")" ]; then
        admin "create database $db owner centralcontrol"
        PGPASSWORD=centralcontrol psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U centralcontrol -d $db \
            -f src/Sql/schema.sql -f src/Sql/config.sql
    fi
done

#!/usr/bin/env bash
# README's test command: starts the MariaDB test server, runs every test project, stops the server.
set -u
cd "$(dirname "$0")"
DORVOTRO_ODBC=$(bash db/start.sh) || exit 1
export DORVOTRO_ODBC
dotnet test Back_end.slnx
status=$?
mariadb-admin --no-defaults --socket="${DORVOTRO_DB_DIR:-/tmp/dorvotro-db}/sock" -uroot shutdown
exit $status

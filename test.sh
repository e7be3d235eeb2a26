#!/usr/bin/env bash
# README's test command: starts the MariaDB test server, runs every test project (the game's under
# Xvfb), stops the server.
set -u
cd "$(dirname "$0")"
packages="xvfb xauth libgl1-mesa-dri libsdl2-2.0-0 libopenal1"
installed=$(dpkg-query -W -f='${Package} ${Status}\n' $packages 2>/dev/null | grep -c ' installed$' || true)
if [ "$installed" != "$(echo $packages | wc -w)" ]; then
  { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages; } >&2 || exit 1
fi
DORVOTRO_ODBC=$(bash db/start.sh) || exit 1
export DORVOTRO_ODBC
xvfb-run -a -s "-screen 0 1024x768x24" dotnet test Back_end.slnx
status=$?
mariadb-admin --no-defaults --socket="${DORVOTRO_DB_DIR:-/tmp/dorvotro-db}/sock" -uroot shutdown
exit $status

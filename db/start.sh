#!/usr/bin/env bash
# Starts a private MariaDB test server (its own data folder, loopback only, no systemd) with a fresh
# database that holds db/schema.sql, and prints the ODBC connection string on standard output.
# Installs the Debian packages the library and its tests need when they are missing.
# Stop it with: mariadb-admin --no-defaults --socket="${DORVOTRO_DB_DIR:-/tmp/dorvotro-db}/sock" -uroot shutdown
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dir=${DORVOTRO_DB_DIR:-/tmp/dorvotro-db}
port=${DORVOTRO_DB_PORT:-3407}
name=dorvotro user=dorvotro password=dorvotro

packages="mono-devel libmono-system-web-extensions4.0-cil mariadb-server unixodbc odbc-mariadb"
installed=$(dpkg-query -W -f='${Package} ${Status}\n' $packages 2>/dev/null | grep -c ' installed$' || true)
if [ "$installed" != "$(echo $packages | wc -w)" ]; then
  { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages; } >&2
fi

admin="mariadb-admin --no-defaults --socket=$dir/sock -uroot"
$admin --silent ping >/dev/null 2>&1 && $admin shutdown >&2
rm -rf "$dir" && mkdir -p "$dir"
mariadb-install-db --no-defaults --datadir="$dir/data" --user=root \
  --auth-root-authentication-method=normal --skip-test-db >"$dir/install.log" 2>&1
nohup mariadbd --no-defaults --datadir="$dir/data" --socket="$dir/sock" --pid-file="$dir/pid" \
  --port="$port" --bind-address=127.0.0.1 --user=root --skip-name-resolve >"$dir/server.log" 2>&1 &
for _ in $(seq 100); do $admin --silent ping >/dev/null 2>&1 && break; sleep 0.2; done
$admin --silent ping >/dev/null || { cat "$dir/server.log" >&2; exit 1; }

mariadb --no-defaults --socket="$dir/sock" -uroot <<SQL
CREATE DATABASE $name;
CREATE USER '$user'@'127.0.0.1' IDENTIFIED BY '$password';
CREATE USER '$user'@'localhost' IDENTIFIED BY '$password';
GRANT ALL ON $name.* TO '$user'@'127.0.0.1';
GRANT ALL ON $name.* TO '$user'@'localhost';
SQL
mariadb --no-defaults --socket="$dir/sock" -uroot "$name" <"$here/schema.sql"
echo "Driver={MariaDB Unicode};Server=127.0.0.1;Port=$port;Database=$name;User=$user;Password=$password;"

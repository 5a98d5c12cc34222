#!/usr/bin/env bash
# Starts MariaDB with the whitelist schema and the stand-in server (stubs/Server), then:
#   ./start.sh        builds and starts the launcher against them (under Xvfb where there is no display)
#   ./start.sh test   builds and runs the tests
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
state=$root/.run
mkdir -p "$state/home/.steam" "$state/game"

# MariaDB, with the database and user that access.json names.
if ! mysqladmin ping --silent 2>/dev/null; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld 2>/dev/null || true
  (mysqld_safe > "$state/mariadb.log" 2>&1 &)
  for _ in $(seq 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS beldebex;
  CREATE USER IF NOT EXISTS 'beldebex'@'localhost' IDENTIFIED BY 'beldebex';
  CREATE USER IF NOT EXISTS 'beldebex'@'127.0.0.1' IDENTIFIED BY 'beldebex';
  GRANT ALL ON beldebex.* TO 'beldebex'@'localhost';
  GRANT ALL ON beldebex.* TO 'beldebex'@'127.0.0.1';"
mysql beldebex < src/whitelist.sql

if [ "${1:-}" = test ]; then
  exec dotnet test tests
fi

# The web and game server stand-in.
if ! (exec 3<>/dev/tcp/127.0.0.1/8480) 2>/dev/null; then
  (python3 stubs/Server/server.py > "$state/server.log" 2>&1 &)
  sleep 1
fi

dotnet build src -o "$state/bin" -v q -nologo
# The launcher runs with its own home: the Steam stand-in as ~/.steam/steam, its data in
# ~/.config/BeldeBex, and the opener stand-in first on PATH.
ln -sfn "$root/stubs/steam" "$state/home/.steam/steam"
cp stubs/game/arma3_x64.exe "$state/game/"
if [ -z "${DISPLAY:-}" ]; then
  (Xvfb :99 -screen 0 1280x800x24 > /dev/null 2>&1 &)
  export DISPLAY=:99
  sleep 1
fi
HOME=$state/home PATH=$root/stubs/bin:$PATH exec dotnet "$state/bin/BeldeBex.dll"

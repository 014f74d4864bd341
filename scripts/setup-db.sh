#!/usr/bin/env bash
# Installs MariaDB from Debian's packages where it is missing, starts it, creates the database and
# the user of the connection string, and loads the library's schema.sql.
# With --local-data it also loads stubs/LocalData/local-data.sql (zones, desks, an admin, review mode).
# Settings: DB_NAME, DB_USER, DB_PASSWORD (defaults below match the settings of the programs here).
set -euo pipefail
cd "$(dirname "$0")/.."
DB_NAME=${DB_NAME:-reservations}
DB_USER=${DB_USER:-reservations}
DB_PASSWORD=${DB_PASSWORD:-reservations}

if ! command -v mariadbd >/dev/null 2>&1 && ! command -v mysqld >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mariadbd-safe --user=mysql >/dev/null 2>&1 &)
  for _ in $(seq 1 60); do
    mariadb-admin ping --silent >/dev/null 2>&1 && break
    sleep 1
  done
  mariadb-admin ping --silent
fi

mariadb <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB_NAME\`;
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL PRIVILEGES ON \`$DB_NAME\`.* TO '$DB_USER'@'localhost';
GRANT ALL PRIVILEGES ON \`$DB_NAME\`.* TO '$DB_USER'@'127.0.0.1';
SQL
mariadb "$DB_NAME" < 002_ReservationsLib/schema.sql
if [ "${1:-}" = "--local-data" ]; then
  mariadb "$DB_NAME" < stubs/LocalData/local-data.sql
fi
echo "MariaDB ready: database $DB_NAME, user $DB_USER"

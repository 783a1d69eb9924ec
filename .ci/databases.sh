#!/usr/bin/env bash
# Installs and starts MariaDB and PostgreSQL/PostGIS on this machine and creates the test
# databases the data tests use (tests/App.config holds the same credentials). Idempotent.
#   MariaDB:    127.0.0.1:3306  user aspmap / aspmap  database aspmap
#   PostgreSQL: 127.0.0.1:5432  user aspmap / aspmap  database aspmap (extension postgis)
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

pkgs="mariadb-server postgresql postgresql-15-postgis-3"
if ! dpkg -s $pkgs >/dev/null 2>&1; then
    apt-get install -y -q $pkgs
fi

# MariaDB (no systemd here: the init script starts mysqld_safe)
if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start || service mysql start
fi
for i in $(seq 1 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
mysql -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS aspmap;
CREATE USER IF NOT EXISTS 'aspmap'@'127.0.0.1' IDENTIFIED BY 'aspmap';
CREATE USER IF NOT EXISTS 'aspmap'@'localhost' IDENTIFIED BY 'aspmap';
GRANT ALL PRIVILEGES ON aspmap.* TO 'aspmap'@'127.0.0.1';
GRANT ALL PRIVILEGES ON aspmap.* TO 'aspmap'@'localhost';
FLUSH PRIVILEGES;
SQL

# PostgreSQL 15 with PostGIS
if ! pg_lsclusters -h | grep -q '^15 *main'; then
    pg_createcluster 15 main
fi
if ! pg_lsclusters -h | awk '$1=="15" && $2=="main"' | grep -q online; then
    pg_ctlcluster 15 main start
fi
for i in $(seq 1 30); do pg_isready -h 127.0.0.1 -q && break; sleep 1; done
cd /tmp
su postgres -c "psql -v ON_ERROR_STOP=1 -q" <<'SQL'
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'aspmap') THEN
    CREATE ROLE aspmap LOGIN PASSWORD 'aspmap';
  END IF;
END $$;
SELECT 'CREATE DATABASE aspmap OWNER aspmap'
  WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'aspmap') \gexec
SQL
su postgres -c "PGOPTIONS='-c client_min_messages=warning' psql -v ON_ERROR_STOP=1 -q -d aspmap -c 'CREATE EXTENSION IF NOT EXISTS postgis'"
echo "databases ready"

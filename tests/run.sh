#!/usr/bin/env bash
# Starts PostgreSQL and MariaDB on 127.0.0.1 with the test user and database, then builds the
# solution (Release, as the program ships) and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

DB_USER="${AGENT_TEST_DB_USER:-agent}"
DB_PASS="${AGENT_TEST_DB_PASSWORD:-agent}"
DB_NAME="${AGENT_TEST_DB_NAME:-agentdb}"

if ! command -v pg_lsclusters >/dev/null || ! command -v mariadbd >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql mariadb-server >/dev/null
fi

service postgresql start >/dev/null
su postgres -c "psql -qtAc \"select 1 from pg_roles where rolname='$DB_USER'\"" | grep -q 1 ||
  su postgres -c "psql -qc \"create role $DB_USER login password '$DB_PASS'\""
su postgres -c "psql -qtAc \"select 1 from pg_database where datname='$DB_NAME'\"" | grep -q 1 ||
  su postgres -c "psql -qc \"create database $DB_NAME owner $DB_USER\""

service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS $DB_NAME;
  CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASS';
  CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASS';
  GRANT ALL ON $DB_NAME.* TO '$DB_USER'@'127.0.0.1';
  GRANT ALL ON $DB_NAME.* TO '$DB_USER'@'localhost';"

dotnet build SendDataAgent.sln -c Release
dotnet test SendDataAgent.sln -c Release --no-build "$@"

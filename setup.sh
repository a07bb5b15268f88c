#!/bin/bash
# Installs and starts MariaDB, creates the admin accounts that src/appsettings.json names,
# loads db/schema.sql and creates the log folder. Safe to run again.
set -e
cd "$(dirname "$0")"

if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start

# One admin account per pair of settings, with the rights the controller uses:
# create databases, create users, grant with grant option.
python3 - <<'PY' | mariadb -uroot
import json
db = json.load(open("src/appsettings.json"))["DB"]
for user, password in {(db["RemoteRootUser"], db["RemoteRootPassword"]), (db["RootUser"], db["RootPassword"]),
                       (db["LocalRootUser"], db["LocalRootPassword"])}:
    print(f"CREATE USER IF NOT EXISTS '{user}'@'%' IDENTIFIED BY '{password}';")
    print(f"GRANT ALL PRIVILEGES ON *.* TO '{user}'@'%' WITH GRANT OPTION;")
PY
mariadb -uroot < db/schema.sql

mkdir -p /var/log/CloudBackup

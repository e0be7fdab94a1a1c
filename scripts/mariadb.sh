#!/usr/bin/env bash
# Installs (where missing) and starts Debian's MariaDB on 127.0.0.1:3306, with the database and the
# user that the tests and the example use. Safe to run again.
set -e
BD="${DLLCONEXAO_BD:-dllconexao}"
USUARIO="${DLLCONEXAO_USUARIO:-dllconexao}"
SENHA="${DLLCONEXAO_SENHA:-dllconexao}"

if ! command -v mariadbd >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    (mariadbd-safe --user=mysql --bind-address=127.0.0.1 --port=3306 >/dev/null 2>&1 &)
    for i in $(seq 1 60); do
        mariadb-admin ping >/dev/null 2>&1 && break
        sleep 1
    done
fi

mariadb -uroot <<SQL
CREATE DATABASE IF NOT EXISTS \`$BD\`;
CREATE USER IF NOT EXISTS '$USUARIO'@'%' IDENTIFIED BY '$SENHA';
GRANT ALL ON \`$BD\`.* TO '$USUARIO'@'%';
SQL
echo "MariaDB pronto em 127.0.0.1:3306, base $BD"

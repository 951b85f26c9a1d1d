#!/usr/bin/env bash
# Starts PostgreSQL, makes the login role and the databases the program opens (master and the
# sample company database), then starts the SQL Server stand-in (SqlServer/) in the background.
# Settings: SQLSERVER_STANDIN_PORT (14330), SQLSERVER_STANDIN_USER (sa), SQLSERVER_STANDIN_PASSWORD.
set -euo pipefail
cd "$(dirname "$0")"
export SQLSERVER_STANDIN_PORT=${SQLSERVER_STANDIN_PORT:-14330}
user=${SQLSERVER_STANDIN_USER:-sa}
password=${SQLSERVER_STANDIN_PASSWORD:-U8DBTool_sa1}
sample=UFDATA_001_2024

read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$version" "$cluster" start >/dev/null 2>&1 || true
pg() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt "$@"; }
until pg -c 'SELECT 1' >/dev/null 2>&1; do sleep 1; done

# The login is a superuser, as sa is sysadmin: the statistics it reads are kept from other roles.
if [ -z "$(pg -c "SELECT 1 FROM pg_roles WHERE rolname = '$user'")" ]; then
  pg -c "CREATE ROLE \"$user\" LOGIN SUPERUSER PASSWORD '$password'"
fi
for db in master "$sample"; do
  if [ -z "$(pg -c "SELECT 1 FROM pg_database WHERE datname = '$db'")" ]; then
    pg -c "CREATE DATABASE \"$db\" OWNER \"$user\" ENCODING 'UTF8' TEMPLATE template0"
    if [ "$db" = "$sample" ]; then
      PGPASSWORD=$password psql -h 127.0.0.1 -U "$user" -d "$db" -v ON_ERROR_STOP=1 -q -f sample.sql
    fi
  fi
done

if ! (exec 3<>"/dev/tcp/127.0.0.1/$SQLSERVER_STANDIN_PORT") 2>/dev/null; then
  dotnet build SqlServer -v q -nologo >/dev/null
  nohup dotnet SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll >"${TMPDIR:-/tmp}/sqlserver-standin.log" 2>&1 &
  for _ in $(seq 60); do
    (exec 3<>"/dev/tcp/127.0.0.1/$SQLSERVER_STANDIN_PORT") 2>/dev/null && break
    sleep 1
  done
fi
echo "SQL Server stand-in on port $SQLSERVER_STANDIN_PORT, login $user, sample database $sample"

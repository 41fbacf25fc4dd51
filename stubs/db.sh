#!/usr/bin/env bash
# Stand-in for the SQL Server that SYNORA runs on: a throwaway MariaDB server (Debian's mariadb-server) in
# sql_mode=MSSQL, strict as SQL Server is (a NULL into a NOT NULL column is refused), with the schema of
# src/Database/*.sql loaded in name order, behind the SQL Server listener of stubs/SqlServer (TDS on 127.0.0.1),
# which every client reaches. Runs the command it is given with SYNORA_CONNECTION_STRING exported (SQL Server's
# form, naming the listener), then stops both, also when the command fails.
# Usage: stubs/db.sh COMMAND [ARGS...]      (SYNORA_DB_PORT picks another MariaDB port than 3306)
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
port="${SYNORA_DB_PORT:-3306}"
PATH="$PATH:/usr/sbin"

if ! command -v mariadbd >/dev/null 2>&1; then
    sudo=""; [ "$(id -u)" -ne 0 ] && sudo="sudo"
    $sudo apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq mariadb-server mariadb-client >/dev/null
fi
# The default port taken (e.g. by a system MariaDB): use a free one.
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
if [ -z "${SYNORA_DB_PORT:-}" ] && (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then
    port=$(free_port)
fi

dir="$(mktemp -d)"
sock="$dir/mysqld.sock"
user_args=(); [ "$(id -u)" -eq 0 ] && user_args=(--user=root)
mariadb-install-db --no-defaults "${user_args[@]}" --auth-root-authentication-method=normal --datadir="$dir/data" >"$dir/install.log" 2>&1

mariadbd --no-defaults "${user_args[@]}" --datadir="$dir/data" --tmpdir="$dir" --socket="$sock" --pid-file="$dir/mariadbd.pid" \
    --port="$port" --bind-address=127.0.0.1 --lower_case_table_names=1 --sql_mode=MSSQL,STRICT_ALL_TABLES \
    --transaction-isolation=READ-COMMITTED \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci --skip-log-bin \
    --log-error="$dir/error.log" 2>"$dir/stderr.log" &
server=$!
listener=""
stop() {
    [ -n "$listener" ] && kill "$listener" 2>/dev/null || true
    kill "$server" 2>/dev/null || true
    wait "$server" 2>/dev/null || true
    rm -rf "$dir"
}
trap stop EXIT

for _ in $(seq 1 60); do
    mariadb -uroot --socket="$sock" -e "SELECT 1" >/dev/null 2>&1 && break
    sleep 0.5
done
mariadb -uroot --socket="$sock" -e "SELECT 1" >/dev/null 2>&1 || { cat "$dir"/*.log >&2; exit 1; }

password="synora"
mariadb -uroot --socket="$sock" <<SQL
CREATE DATABASE dbo;
CREATE USER 'synora'@'localhost' IDENTIFIED BY '$password';
CREATE USER 'synora'@'127.0.0.1' IDENTIFIED BY '$password';
GRANT ALL ON *.* TO 'synora'@'localhost';
GRANT ALL ON *.* TO 'synora'@'127.0.0.1';
SQL
for f in "$root"/src/Database/*.sql; do
    mariadb -uroot --socket="$sock" dbo <"$f" || { echo "db.sh: loading $f failed" >&2; exit 1; }
done
# The SQL-based maintenance systems' stand-in: the database "maintenance" on the same server.
mariadb -uroot --socket="$sock" <"$root/stubs/maintenance.sql" || { echo "db.sh: loading maintenance.sql failed" >&2; exit 1; }

# The SQL Server side: the TDS listener, built into the temporary folder and started on a free port.
dotnet build "$root/stubs/SqlServer/SYNORA.SqlServer.csproj" -nologo -v q -o "$dir/listener" >"$dir/build.log" 2>&1 \
    || { cat "$dir/build.log" >&2; exit 1; }
tds_port=$(free_port)
dotnet "$dir/listener/SYNORA.SqlServer.dll" "$tds_port" "$port" 2>"$dir/listener.log" &
listener=$!
for _ in $(seq 1 60); do
    (exec 3<>/dev/tcp/127.0.0.1/"$tds_port") 2>/dev/null && break
    sleep 0.5
done

export SYNORA_CONNECTION_STRING="Server=127.0.0.1,$tds_port;Database=dbo;User ID=synora;Password=$password"
"$@"

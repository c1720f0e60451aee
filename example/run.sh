#!/usr/bin/env bash
# Builds the example, starts the SQL Server stand-in of stubs/ on a fresh database, runs the example
# under Mono against it, then stops the stand-in. PORT picks the stand-in's port (default 14330).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/example.csproj -nologo -v q >/dev/null
port=${PORT:-14330}
db=$(mktemp -u /tmp/example-XXXXXX.db)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$port" "$db" >/dev/null &
server=$!
trap 'kill $server; rm -f "$db"*' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.2; done
mono example/bin/Debug/net48/example.exe "Data Source=127.0.0.1,$port;User ID=sa;Password=x;Encrypt=false"

#!/usr/bin/env bash
# Starts the stand-ins (stubs/Servers) and the example host; host actions are read from standard input.
set -euo pipefail
cd "$(dirname "$0")/.."
grep -qw CHOSCRESTRON /etc/hosts || echo "127.0.0.1 CHOSCRESTRON" >> /etc/hosts
dotnet build stubs/Servers/Servers.csproj -v q -nologo >/dev/null
dotnet build example/Example.csproj -v q -nologo >/dev/null
dotnet stubs/Servers/bin/Debug/net10.0/Servers.dll &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
sleep 3
export SOLNOTEC_LICENSE_SERVER=${SOLNOTEC_LICENSE_SERVER:-http://127.0.0.1:8180}
dotnet example/bin/Debug/net10.0/Example.dll

#!/usr/bin/env bash
# Starts the central control: PostgreSQL (database created when new), the PLC stand-in in the
# background, then the program in the foreground.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build stubs/PlcSim -v q -nologo
dotnet stubs/PlcSim/bin/Debug/net10.0/PlcSim.dll &
trap 'kill $!' EXIT
# The box scanner of 3001 (DB3002, text from byte 65) shows no box until one is set.
until (: > /dev/tcp/127.0.0.1/102) 2>/dev/null; do sleep 1; done
exec 3<>/dev/tcp/127.0.0.1/102
echo "WRITE 3002 65 4E4F52454144" >&3   # NOREAD
exec 3>&-
dotnet run --project src

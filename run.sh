#!/usr/bin/env bash
# Starts the program on this machine: PostgreSQL (stubs/Servers/pg-setup.sh), the stand-ins for the outside servers
# (stubs/Servers) and the program, whose screens are served at http://127.0.0.1:$APP_PORT (open it in a browser).
# E-mail codes from sign-up and password reset appear in this terminal as "[email] code for ...".
# Environment: APP_PORT (5000), SERVERS_PORT (5080), CONFIGURATION (Release),
# BANKS_DATA_FILE (stubs/Servers/data/banks.sample.json: the accounts the bank stand-ins serve).
set -euo pipefail
cd "$(dirname "$0")"
app_port=${APP_PORT:-5000}
servers_port=${SERVERS_PORT:-5080}
cfg=${CONFIGURATION:-Release}
banks=${BANKS_DATA_FILE:-$PWD/stubs/Servers/data/banks.sample.json}
gemini_key=$(od -An -tx1 -N12 /dev/urandom | tr -d ' \n')
base=http://127.0.0.1:$servers_port

./stubs/Servers/pg-setup.sh
dotnet build Accounting.sln -c "$cfg"

dotnet "stubs/Servers/bin/$cfg/net10.0/Servers.Stub.dll" --Servers:Port="$servers_port" \
    --Banks:DataFile="$banks" --Gemini:ApiKey="$gemini_key" &
servers_pid=$!
trap 'kill $servers_pid 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$servers_port") 2>/dev/null; do
    kill -0 $servers_pid
    sleep 0.5
done

echo "Open http://127.0.0.1:$app_port in a browser (Ctrl+C stops the program and the stand-ins)."
dotnet "src/bin/$cfg/net10.0/Accounting.dll" --Api:BaseUrl="$base/" --Gemini:ApiKey="$gemini_key" \
    --MauiStub:Port="$app_port" \
    --MauiStub:Redirect:api.monobank.ua="$base" \
    --MauiStub:Redirect:acp.privatbank.ua="$base" \
    --MauiStub:Redirect:tax-data.example="$base" \
    --MauiStub:Redirect:generativelanguage.googleapis.com="$base"

#!/usr/bin/env bash
# The start: builds, runs the mobile API stand-in in the background, then the app on the Android
# stand-in, which reads its screen commands from standard input. The server stops with the app.
set -e
cd "$(dirname "$0")"
dotnet build TaldeNo.slnx -nologo -v q -clp:ErrorsOnly
export MOBILEAPI_URLS=${MOBILEAPI_URLS:-http://127.0.0.1:5080}
dotnet stubs/MobileApi/bin/Debug/net10.0/MobileApi.dll >/dev/null &
server=$!
trap 'kill $server 2>/dev/null' EXIT
hostport=${MOBILEAPI_URLS#http://}
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/${hostport%%:*}/${hostport##*:}") 2>/dev/null && break
  sleep 0.1
done
export TALDENO_API_URL=${TALDENO_API_URL:-$MOBILEAPI_URLS/api}
dotnet stubs/AndroidHost/bin/Debug/net10.0/AndroidHost.dll

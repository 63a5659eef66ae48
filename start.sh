#!/usr/bin/env bash
# Builds the service and serves it on http://localhost:8080/Dropbox.asmx until stopped.
set -e
cd "$(dirname "$0")"
dotnet build src/DropBoxService.csproj -nologo -v q
mkdir -p src/Dropped run
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9080 > run/fastcgi.log 2>&1 &
mono=$!
nginx -p "$PWD/" -c nginx.conf -g 'daemon off;' &
web=$!
trap 'kill $mono $web' EXIT
trap exit TERM INT
wait

#!/usr/bin/env bash
# Starts the CALRIBEX site on 127.0.0.1: fastcgi-mono-server4 behind nginx.
# Usage: start.sh [web root] [port] [run folder]
# Mono restarts the site when it sees web.config change; the site reloads saved settings itself (MonoConfig).
# Outside services are reached through $http_proxy when it is set (stubs/services/server.py stands in for them).
set -e
here=$(cd "$(dirname "$0")" && pwd)
web=$(cd "${1:-$here/web}" && pwd)
port=${2:-8080}
run=${3:-$(mktemp -d /tmp/calribex.XXXXXX)}
mkdir -p "$run"
sed -e "s|@WEB@|$web|g" -e "s|@PORT@|$port|g" -e "s|@RUN@|$run|g" "$here/nginx.conf" > "$run/nginx.conf"
fastcgi-mono-server4 /applications=/:"$web" /socket=unix:"$run/fcgi.sock" > "$run/mono.log" 2>&1 &
echo $! > "$run/mono.pid"
nginx -c "$run/nginx.conf" -p "$run" 2> "$run/nginx-start.log"
echo "CALRIBEX: http://127.0.0.1:$port/ (a new site starts at http://127.0.0.1:$port/Setup.aspx)"
echo "Stop with: kill \$(cat $run/mono.pid $run/nginx.pid)"

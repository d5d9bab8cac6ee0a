#!/usr/bin/env bash
# Builds and starts the web service on http://127.0.0.1:8080 (fastcgi-mono-server4 behind nginx)
# with its stand-ins: MariaDB for SQL Server (stubs/mariadb.sh) and the outside servers
# (stubs/Servidores, on 127.0.0.1:8090). Everything runs in the background; "bash start.sh stop" ends it.
set -e
top=$(cd "$(dirname "$0")" && pwd)
site=$top/src/webApiRestPro
run=${BACKEND_RUN_DIR:-/tmp/backend-run}
mkdir -p "$run"
for p in "$run"/*.pid; do [ -f "$p" ] && { kill "$(cat "$p")" 2>/dev/null || true; rm -f "$p"; }; done
[ "$1" = stop ] && exit 0

dotnet build "$site/webApiRestPro.csproj" -nologo -v q
dotnet build "$top/stubs/Servidores/Servidores.csproj" -nologo -v q
bash "$top/stubs/mariadb.sh"
mkdir -p /tmp/backend/OffLineMW /tmp/backend/Json/Logs /tmp/backend/Teste

setsid dotnet "$top/stubs/Servidores/bin/Debug/net10.0/Servidores.dll" http://127.0.0.1:8090 "$top/stubs/Servidores/placas.txt" \
  >"$run/servidores.log" 2>&1 & echo $! >"$run/servidores.pid"

cd "$site"
MONO_IOMAP=all setsid fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:9000 \
  >"$run/fastcgi.log" 2>&1 & echo $! >"$run/fastcgi.pid"

mkdir -p "$run/nginx"
cat >"$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/nginx; fastcgi_temp_path $run/nginx; proxy_temp_path $run/nginx;
  uwsgi_temp_path $run/nginx; scgi_temp_path $run/nginx;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:8080;
    location / {
      root $site;
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
setsid nginx -c "$run/nginx.conf" >"$run/nginx.log" 2>&1 & echo $! >"$run/nginx.pid"

for i in $(seq 120); do
  curl -sf -o /dev/null http://127.0.0.1:8080/ && curl -s -o /dev/null http://127.0.0.1:8090/posting && { echo "Service on http://127.0.0.1:8080/"; exit 0; }
  sleep 1
done
echo "The service did not start: see $run/*.log" >&2; exit 1

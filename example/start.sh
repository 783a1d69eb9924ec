#!/bin/bash
# Builds the library into example/bin and serves the example site on http://127.0.0.1:${PORT:-8080}/
# with fastcgi-mono-server4 behind nginx. Run it again to restart; "example/start.sh stop" stops it.
set -e
SITE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(dirname "$SITE")"
PORT="${PORT:-8080}"
FCGI_PORT="${FCGI_PORT:-9000}"
RUN="${RUN_DIR:-/tmp/aspmap-example}"
mkdir -p "$RUN"

stop() {
    for f in "$RUN/fastcgi.pid" "$RUN/nginx.pid"; do
        if [ -s "$f" ]; then
            pid="$(cat "$f")"; kill "$pid" 2>/dev/null || true
            for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
            rm -f "$f"
        fi
    done
}
stop
[ "$1" = "stop" ] && exit 0

dotnet build "$ROOT/src/AspMap.csproj" -c Release -o "$RUN/build" -p:CopyLocalLockFileAssemblies=true >"$RUN/build.log" 2>&1 \
    || { tail -20 "$RUN/build.log"; exit 1; }
mkdir -p "$SITE/bin"
cp "$RUN"/build/*.dll "$SITE/bin/"

nohup fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT \
    >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"

cat >"$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/body;
    fastcgi_temp_path $RUN/fastcgi_temp;
    proxy_temp_path $RUN/proxy;
    uwsgi_temp_path $RUN/uwsgi;
    scgi_temp_path $RUN/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            index Default.aspx;
            fastcgi_index Default.aspx;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF
nginx -c "$RUN/nginx.conf" || { cat "$RUN/nginx-error.log"; exit 1; }

# The first request compiles the site; wait until the page answers.
for i in $(seq 1 60); do
    if curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$PORT/Default.aspx" | grep -q 200; then break; fi
    sleep 1
done
echo "Example site: http://127.0.0.1:$PORT/Default.aspx (logs in $RUN; stop: $0 stop)"

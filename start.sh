#!/usr/bin/env bash
# Starts the eDIS response page: MariaDB with db/schema.sql, the build, fastcgi-mono-server4 and nginx on 127.0.0.1:8080.
set -e
cd "$(dirname "$0")"
ROOT=$PWD
service mariadb start
mysql < db/schema.sql
dotnet build src -c Release -nologo -v q

# Stops what an earlier start left running; a pid file may outlive its nginx.
pkill -f fastcgi-mono-server4 || true
pkill -F /tmp/edis-nginx.pid nginx 2>/dev/null || true
for i in $(seq 30); do
    pgrep -f fastcgi-mono-server4 > /dev/null || pgrep -F /tmp/edis-nginx.pid nginx > /dev/null 2>&1 || break
    sleep 0.5
done
cat > /tmp/edis-nginx.conf <<CONF
pid /tmp/edis-nginx.pid;
error_log /tmp/edis-nginx.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $ROOT/src;
        location / {
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
setsid nohup fastcgi-mono-server4 /applications=/:$ROOT/src/ /socket=tcp:127.0.0.1:9000 > /tmp/edis-fastcgi.log 2>&1 < /dev/null &
nginx -c /tmp/edis-nginx.conf

for i in $(seq 60); do
    curl -sf -o /dev/null http://127.0.0.1:8080/edisgatewayresponse.aspx && echo "Serving http://127.0.0.1:8080/edisgatewayresponse.aspx" && exit 0
    sleep 2
done
echo "The page did not answer; see /tmp/edis-fastcgi.log and src/App_Data/ErrorLog.txt" >&2
exit 1

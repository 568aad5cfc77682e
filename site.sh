#!/usr/bin/env bash
# Serves the web site (out/site/, made by the build) on loopback: fastcgi-mono-server4 runs the
# ASP.NET pages, nginx (nginx-light) passes every request to it. Usage: bash site.sh [port]
# (default: a free port); it prints the address and keeps running until stopped. Start the server
# first: the pages are its clients (tcp://localhost:29992/mAuServerURI).
set -eo pipefail
cd "$(dirname "$0")"
free() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
site=$PWD/out/site
run=$PWD/out/site-run
port=${1:-$(free)}
fcgi=$(free)
mkdir -p "$run"
cat > "$run/nginx.conf" <<EOF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location = / { return 302 /Default.aspx; }
    location / {
      fastcgi_pass 127.0.0.1:$fcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
EOF
fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:$fcgi /loglevels=Standard /logfile="$run/fastcgi.log" &
fpid=$!
nginx -c "$run/nginx.conf" -p "$run" &
npid=$!
trap 'kill $fpid $npid 2>/dev/null' EXIT
trap 'exit' TERM INT
echo "web site: http://127.0.0.1:$port/"
wait

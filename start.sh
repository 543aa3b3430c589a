#!/usr/bin/env bash
# Builds the site and serves it on http://localhost:8080/: fastcgi-mono-server4 behind nginx.
set -e
cd "$(dirname "$0")"
dotnet build src/EVROLIN.Login.csproj -nologo -v q
run=$(mktemp -d)
cat > "$run/nginx.conf" <<EOF
daemon off; pid $run/nginx.pid; error_log $run/error.log;
events {}
http { access_log off; client_body_temp_path $run;
  server { listen 127.0.0.1:8080;
    location / { include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; fastcgi_pass 127.0.0.1:9000; } } }
EOF
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit TERM INT
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
nginx -c "$run/nginx.conf" -p "$run" &
wait

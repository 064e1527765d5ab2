#!/bin/bash
# Builds the libraries and the SQL Server stand-in, starts the stand-in with db/Clinic.sql on
# 127.0.0.1:14331 and serves example/ on http://127.0.0.1:8080/ (Ctrl+C stops all three).
# Debian's xsp4 4.2 does not start under Debian's Mono 6.8, so Debian's fastcgi-mono-server4
# runs the site behind nginx.
set -e
cd "$(dirname "$0")"
dotnet build 001_DAL/DAL.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
mkdir -p example/bin
cp 002_Common/bin/Debug/net48/Common.dll 001_DAL/bin/Debug/net48/DAL.dll example/bin/
RUN=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$RUN"' EXIT
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $RUN;
    server {
        listen 127.0.0.1:8080;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_index Login.aspx;
            fastcgi_pass 127.0.0.1:9080;
        }
    }
}
CONF
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port 14331 --schema db/Clinic.sql &
fastcgi-mono-server4 /applications=/:"$PWD/example" /socket=tcp:127.0.0.1:9080 &
nginx -c "$RUN/nginx.conf" &
echo "Serving http://127.0.0.1:8080/Login.aspx (Ctrl+C stops it)"
wait

#!/bin/bash
# Builds the module and the stand-ins, lays out the site in run/site and starts the SQL Server stand-in
# (127.0.0.1:14330), Mono's FastCGI server (127.0.0.1:9100) and nginx (http://127.0.0.1:8080/).
#   ./start.sh          (re)start everything; RESET_DB=1 ./start.sh starts with a new database and empty Portals/0
#   ./start.sh stop     stop what this script started
set -e
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/run

stop() {
    for name in nginx fastcgi sqlserver; do
        [ -f "$RUN/$name.pid" ] || continue
        pid=$(cat "$RUN/$name.pid")
        if kill "$pid" 2>/dev/null; then
            for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
            kill -9 "$pid" 2>/dev/null || true
        fi
        rm -f "$RUN/$name.pid"
    done
}

wait_port() { # port seconds
    for _ in $(seq $(($2 * 5))); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing listens on 127.0.0.1:$1; see $RUN/*.log" >&2
    return 1
}

if [ "$1" = stop ]; then stop; exit 0; fi

dotnet build -c Release stubs/SqlServer/SqlServer.csproj
dotnet build -c Release src/LanraVexNews.csproj
stop

mkdir -p "$RUN"
if [ "$RESET_DB" = 1 ]; then rm -rf "$RUN/lanravexnews.db" "$RUN/site/Portals"; fi
SITE=$RUN/site
rm -rf "$SITE/bin" "$SITE/DesktopModules"
mkdir -p "$SITE/bin" "$SITE/Portals/0"
cp example/* "$SITE/"
(cd src && find DesktopModules -type f ! -name '*.cs' ! -name '*.SqlDataProvider' -exec cp --parents {} "$SITE/" \;)
cp src/bin/Release/net48/{EvriRen.Modules.LanraVexNews,DotNetNuke,ICSharpCode.SharpZipLib}.dll "$SITE/bin/"

setsid nohup dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll 14330 "$RUN/lanravexnews.db" \
    src/DesktopModules/LanraVexnews/Providers/DataProviders/SqlDataProvider/01.00.00.SqlDataProvider \
    >"$RUN/sqlserver.log" 2>&1 </dev/null &
echo $! >"$RUN/sqlserver.pid"
wait_port 14330 30

# A copy of the exe beside its own .config: Mono must survive exceptions thrown on the finalizer thread
# (OleDbConnection's finalizer throws NotImplementedException on Mono).
mkdir -p "$RUN/fastcgi"
cp "$(readlink -f /usr/lib/mono/4.5/fastcgi-mono-server4.exe)" "$RUN/fastcgi/"
cat >"$RUN/fastcgi/fastcgi-mono-server4.exe.config" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <dllmap dll="fpm_helper" target="libfpm_helper.so"/>
  <runtime><legacyUnhandledExceptionPolicy enabled="1"/></runtime>
</configuration>
XML
setsid nohup mono "$RUN/fastcgi/fastcgi-mono-server4.exe" "/applications=/:$SITE/" /socket=tcp:127.0.0.1:9100 \
    >"$RUN/fastcgi.log" 2>&1 </dev/null &
echo $! >"$RUN/fastcgi.pid"
wait_port 9100 30

mkdir -p "$RUN/nginx"
cat >"$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/nginx/body;
    proxy_temp_path $RUN/nginx/proxy;
    fastcgi_temp_path $RUN/nginx/fastcgi;
    uwsgi_temp_path $RUN/nginx/uwsgi;
    scgi_temp_path $RUN/nginx/scgi;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:8080;
        root $SITE;
        location = / { return 302 /Default.aspx; }
        location ~* ^/(bin|app_data|app_code)/ { return 404; }
        # Everything goes to ASP.NET, which also refuses .config, .resx, .cs and bin/.
        location / {
            fastcgi_pass 127.0.0.1:9100;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_read_timeout 3600s;
        }
    }
}
CONF
nginx -e "$RUN/nginx-error.log" -p "$RUN" -c "$RUN/nginx.conf"

# The first request compiles the site under Mono, which takes a while.
code=000
for _ in $(seq 120); do
    code=$(curl -s -o /dev/null -w '%{http_code}' --max-time 60 http://127.0.0.1:8080/Default.aspx || true)
    case $code in 000|502|503|504) sleep 1 ;; *) break ;; esac
done
if [ "$code" != 200 ]; then
    echo "http://127.0.0.1:8080/Default.aspx answers $code; see $RUN/*.log" >&2
    exit 1
fi
echo "Open http://127.0.0.1:8080/Default.aspx"

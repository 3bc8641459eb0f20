#!/bin/sh
# Builds and starts the FENMETRO PaDok web service: fastcgi-mono-server4 behind nginx on 127.0.0.1.
# PORT (8080) and FCGI_PORT (9000) may be set; logs, pid files and nginx temp files go into run/.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
WEB=$PWD/CallPadokWS
URL=http://127.0.0.1:$PORT/FENMETROPadokService.asmx
dotnet build -v q -nologo
mkdir -p run/tmp
for pid in run/*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null && sleep 1; rm -f "$pid"; done
fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:"$FCGI_PORT" >run/fastcgi.log 2>&1 &
echo $! >run/fastcgi.pid
sed -e "s|@PORT@|$PORT|; s|@FCGI_PORT@|$FCGI_PORT|; s|@WEB@|$WEB|" nginx.conf >run/nginx.conf
nginx -p "$PWD/run" -c "$PWD/run/nginx.conf" -e "$PWD/run/nginx-error.log"
for i in $(seq 60); do
    if curl -s -H 'Content-Type: text/xml; charset=utf-8' -H 'SOAPAction: "http://padok-service.example/IsAlive"' \
        -d '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><IsAlive xmlns="http://padok-service.example/"/></soap:Body></soap:Envelope>' \
        "$URL" | grep -q '<IsAliveResult>true</IsAliveResult>'; then
        echo "$URL"
        exit 0
    fi
    sleep 1
done
echo "the service did not answer; see run/" >&2
exit 1

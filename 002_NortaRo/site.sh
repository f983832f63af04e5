#!/bin/bash
# Serves the NortaRo site at http://127.0.0.1:8090/ with Debian's fastcgi-mono-server4 behind nginx.
#   002_NortaRo/site.sh start   (CRM_DATA unset: a copy of stubs/sample/Contoso.xml in 002_NortaRo/run/data)
#   002_NortaRo/site.sh stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=$here/run
case "$1" in
start)
    mkdir -p "$run/data"
    if [ -z "$CRM_DATA" ]; then
        [ -f "$run/data/Contoso.xml" ] || cp "$here/../stubs/sample/Contoso.xml" "$run/data/"
        export CRM_DATA=$run/data
    fi
    nohup fastcgi-mono-server4 /applications=/:"$here/src/NortaRo" /socket=tcp:127.0.0.1:9090 > "$run/fastcgi.log" 2>&1 &
    echo $! > "$run/fastcgi.pid"
    nginx -p "$here/" -c nginx.conf -e "$run/error.log"
    for i in $(seq 1 30); do
        [ "$(curl -s -o /dev/null -w "%{http_code}" http://127.0.0.1:8090/ContactusPage.aspx)" = 200 ] && break
        sleep 1
    done
    ;;
stop)
    nginx -p "$here/" -c nginx.conf -e "$run/error.log" -s stop 2>/dev/null || true
    if [ -f "$run/fastcgi.pid" ]; then
        kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
        rm -f "$run/fastcgi.pid"
    fi
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac

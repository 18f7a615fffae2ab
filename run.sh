#!/bin/bash
# bash run.sh test: builds TelreTor and runs its tests.
# bash run.sh start: hosts TelreTor on http://127.0.0.1:8080/Service2.asmx until stopped.
# Both install what is missing (as root) and bring MariaDB up with src/schema.sql.
set -e
cd "$(dirname "$0")"
for tool in mono fastcgi-mono-server4 nginx mariadbd; do
    if ! command -v $tool >/dev/null && [ ! -x /usr/sbin/$tool ]; then
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mono-fastcgi-server4 nginx-light mariadb-server
        break
    fi
done
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb < src/schema.sql
case "$1" in
    test)
        dotnet test tests/TelreTor.Tests
        ;;
    start)
        dotnet build src/TelreTor/TelreTor.csproj
        cp src/TelreTor/MyKU.ini 'c:\MyKU.ini'
        mkdir -p $(sed -n 's/^[a-z]*=//p' src/TelreTor/MyKU.ini)
        fastcgi-mono-server4 /applications=/:"$PWD/src/TelreTor" /socket=tcp:127.0.0.1:9001 &
        nginx -p "$PWD/" -c nginx.conf -g 'daemon off;' &
        trap 'kill $(jobs -p) 2>/dev/null' EXIT
        trap 'exit 0' INT TERM
        wait
        ;;
    *)
        echo "usage: bash run.sh test|start" >&2
        exit 2
        ;;
esac

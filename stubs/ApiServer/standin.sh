#!/usr/bin/env bash
# Stand-in for the vehicle-tracking service's web API: makes a test CA and server certificate in <repo>/.certs,
# maps api.sellalialive.example to 127.0.0.1 and starts the stand-in on https://127.0.0.1:443.
#   standin.sh [start]   start unless one already answers; prints the CA path (use SSL_CERT_FILE=<it>)
#   standin.sh stop      stop the server this script started
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
repo="$(cd "$here/../.." && pwd)"
certs="$repo/.certs" host=api.sellalialive.example
pidf="$certs/standin.pid" log="$certs/standin.log"
mkdir -p "$certs"
exec 9>"$certs/standin.lock"; flock 9

answers() { curl -s -o /dev/null --max-time 3 --cacert "$certs/ca.crt" --resolve "$host:443:127.0.0.1" "https://$host/StandIn/State"; }
running() { [[ -f "$pidf" ]] && kill -0 "$(cat "$pidf")" 2>/dev/null; }

case "${1:-start}" in
  stop)
    if running; then
      pid="$(cat "$pidf")"; kill "$pid"
      for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
      echo "stand-in stopped (pid $pid)" >&2
    else echo "stand-in not running (no live pid in $pidf)" >&2; fi
    rm -f "$pidf"; exit 0 ;;
  start) ;;
  *) echo "usage: $0 [start|stop]" >&2; exit 2 ;;
esac

# 1. test CA and server certificate (CN and subjectAltName api.sellalialive.example)
if [[ ! -s "$certs/ca.crt" || ! -s "$certs/server.crt" || ! -s "$certs/server.key" ]]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 -subj "/CN=Stand-in Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=DNS:%s\n' "$host" >"$certs/server.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial -days 825 -sha256 \
    -extfile "$certs/server.ext" -out "$certs/server.crt" 2>/dev/null
  echo "made test CA and certificate in $certs" >&2
fi

# 2. host name
grep -qE "^[[:space:]]*127\.0\.0\.1[[:space:]]([^#]*[[:space:]])?${host//./\\.}([[:space:]]|#|$)" /etc/hosts || echo "127.0.0.1 $host" >>/etc/hosts

# 3. build and start unless one already answers
if answers; then
  echo "stand-in already answering on https://$host" >&2
else
  dotnet build "$here/ApiServer.csproj" -c Release -nologo -v q >"$certs/build.log" 2>&1 \
    || { cat "$certs/build.log" >&2; echo "error: building the stand-in failed" >&2; exit 1; }
  env -u ASPNETCORE_URLS -u ASPNETCORE_HTTP_PORTS -u ASPNETCORE_HTTPS_PORTS \
    Kestrel__Endpoints__Https__Url="https://127.0.0.1:443" \
    Kestrel__Endpoints__Https__Certificate__Path="$certs/server.crt" \
    Kestrel__Endpoints__Https__Certificate__KeyPath="$certs/server.key" \
    setsid nohup dotnet "$here/bin/Release/net10.0/ApiServer.dll" --contentRoot "$here" >"$log" 2>&1 </dev/null 9>&- &
  echo $! >"$pidf"
  for _ in $(seq 120); do
    answers && break
    running || { tail -n 30 "$log" >&2; echo "error: the stand-in exited during start (log: $log)" >&2; rm -f "$pidf"; exit 1; }
    sleep 0.5
  done
  answers || { tail -n 30 "$log" >&2; echo "error: the stand-in did not answer on https://$host within 60 s (log: $log)" >&2; exit 1; }
  echo "stand-in started on https://$host (pid $(cat "$pidf"), log $log)" >&2
fi

# 4. the CA that clients must trust
echo "$certs/ca.crt"

#!/usr/bin/env bash
# Builds, starts, stops and tests the site.  Usage: bash run.sh build|start|stop|test
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
DATA="$ROOT/.data"
PORT="${PORT:-8080}"
export MONO_IOMAP=all
# Trace output (Loupe stand-in, start-up failures) goes to the site log.
export MONO_TRACE_LISTENER=Console.Out
mkdir -p "$DATA"

build() {
  dotnet build "$ROOT/src/braneTra.Web.csproj" -nologo -v q
  dotnet build "$ROOT/stubs/SqlServer/SqlServer.csproj" -nologo -v q -o "$DATA/bin/SqlServer"
  if [ -f "$ROOT/stubs/Services/Services.csproj" ]; then
    dotnet build "$ROOT/stubs/Services/Services.csproj" -nologo -v q -o "$DATA/bin/Services"
  fi
  if [ ! -f "$ROOT/src/IdSvr/idsrv3test.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=idsrv3test" \
      -keyout "$DATA/idsrv3test.key" -out "$DATA/idsrv3test.crt" 2>/dev/null
    openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:idsrv3test -inkey "$DATA/idsrv3test.key" \
      -in "$DATA/idsrv3test.crt" -out "$ROOT/src/IdSvr/idsrv3test.pfx"
  fi
}

wait_port() { for _ in $(seq 1 120); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

start() {
  stop >/dev/null 2>&1 || true
  cd "$DATA"
  nohup dotnet "$DATA/bin/SqlServer/SqlServer.dll" >"$DATA/sqlserver.log" 2>&1 & echo $! >"$DATA/sqlserver.pid"
  if [ -f "$DATA/bin/Services/Services.dll" ]; then
    nohup dotnet "$DATA/bin/Services/Services.dll" >"$DATA/services.log" 2>&1 & echo $! >"$DATA/services.pid"
  fi
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$DATA/mail" >"$DATA/smtp.log" 2>&1 & echo $! >"$DATA/smtp.pid"
  mkdir -p "$DATA/nginx"
  sed -e "s#@DATA@#$DATA#g" -e "s#@SRC@#$ROOT/src#g" -e "s#@PORT@#$PORT#g" "$ROOT/nginx.conf" >"$DATA/nginx/nginx.conf"
  nohup fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 /printlog=True >"$DATA/site.log" 2>&1 & echo $! >"$DATA/site.pid"
  nginx -c "$DATA/nginx/nginx.conf" -p "$DATA/nginx"
  wait_port 14330; wait_port 9000; wait_port "$PORT"
  curl -s -o /dev/null "http://127.0.0.1:$PORT/Account/Login" || true
  echo "site on http://127.0.0.1:$PORT/"
}

stop() {
  [ -f "$DATA/nginx/nginx.pid" ] && nginx -c "$DATA/nginx/nginx.conf" -p "$DATA/nginx" -s stop 2>/dev/null || true
  for p in site smtp services sqlserver; do
    if [ -f "$DATA/$p.pid" ]; then kill "$(cat "$DATA/$p.pid")" 2>/dev/null || true; rm -f "$DATA/$p.pid"; fi
  done
  pkill -f "fastcgi-mono-server4.*$ROOT/src" 2>/dev/null || true
}

runtests() {
  build
  dotnet build "$ROOT/tests/braneTra.Web.Tests/braneTra.Web.Tests.csproj" -nologo -v q -o "$DATA/bin/tests"
  rm -rf "$DATA/sql" "$DATA/mail"
  start
  set +e
  mono "$(ls "$HOME"/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)" "$DATA/bin/tests/braneTra.Web.Tests.dll" -parallel none 2>&1 | tee "$DATA/tests.log"
  rc=${PIPESTATUS[0]}
  set -e
  # A failed run shows the site's logged errors.
  [ "$rc" -eq 0 ] || awk '/^fastcgi|^Duplicate/ { p = /Error: 0|Warning: 0/ && !/Report .None.|name=None|imgCompanyLogo/ } p && !/^ +at /' "$DATA/site.log" | tail -60
  stop
  return $rc
}

case "${1:-}" in
  build) build ;;
  start) build; start ;;
  stop) stop ;;
  test) runtests ;;
  *) echo "usage: bash run.sh build|start|stop|test" >&2; exit 2 ;;
esac

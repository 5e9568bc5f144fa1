#!/bin/bash
# Starts the site on this machine and prints its address: installs what is missing, builds, starts
# PostgreSQL with the schema, writes the registry settings, starts the mail sink and the host
# (mono-fastcgi-server4 behind nginx) with the stand-ins it serves. Stops what an earlier run started.
# With SQL files as arguments, the database is made anew from the schema and those files.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=$ROOT/host/run
export ROOT PG_PASSWORD=pg-local-password MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$RUN/eventlog

missing=""
for package in mono-complete mono-fastcgi-server4 nginx postgresql python3-aiosmtpd openssl; do
    dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
    # Ports 80 and 443 are this host's.
    service nginx stop >/dev/null 2>&1 || true
fi
command -v dotnet >/dev/null || { echo "the .NET SDK (dotnet) is needed to build"; exit 1; }
dotnet build "$ROOT/src/MasterService.csproj" -nologo -v q

# Stop what an earlier run started.
bash "$ROOT/host/stop.sh"
sleep 1
mkdir -p "$RUN/tmp" "$RUN/eventlog" "$RUN/mail/tmp" "$RUN/mail/new" "$RUN/mail/cur" "$RUN/resources" "$RUN/C:/log/dev/MasterService/thread" "$RUN/C:/log/dev/MasterService/errors"

# PostgreSQL, with the password that the settings give.
pg_ctlcluster 15 main start >/dev/null 2>&1 || pg_ctlcluster 15 main status >/dev/null
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD '$PG_PASSWORD'\""
if [ $# -gt 0 ]; then
    su postgres -c "psql -q -c 'DROP DATABASE IF EXISTS \"VelveTra_Master\"'"
fi
if ! su postgres -c "psql -lqt" | cut -d'|' -f1 | grep -qw VelveTra_Master; then
    su postgres -c "psql -q -c 'CREATE DATABASE \"VelveTra_Master\"'"
    for sql in "$ROOT/host/schema.sql" "$@"; do
        psql -q -v ON_ERROR_STOP=1 "postgresql://postgres:$PG_PASSWORD@127.0.0.1:5432/VelveTra_Master" -f "$sql"
    done
fi

csharp "$ROOT/host/settings.cs"

# The mail sink: every mail sent to 127.0.0.1:25 lands in host/run/mail/new.
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$RUN/mail" > "$RUN/smtp.log" 2>&1 &
echo $! > "$RUN/smtp.pid"

# The business server stand-in's certificate for https://127.0.0.1, made once and trusted by Mono.
if [ ! -f "$RUN/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
        -keyout "$RUN/cert.key" -out "$RUN/cert.pem" 2>/dev/null
fi
# cert-sync drops what its list lacks, so the list holds the system's certificates too; an earlier
# certificate for 127.0.0.1 is dropped first, as dropping it after adding this one drops both.
cat /etc/ssl/certs/ca-certificates.crt "$RUN/cert.pem" > "$RUN/trust.pem"
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
cert-sync --quiet "$RUN/trust.pem"

# The business server stand-in's bin is the site's, so it reads requests through CryptoManager.
mkdir -p "$ROOT/stubs/BusinessServer/bin"
cp "$ROOT"/src/bin/* "$ROOT/stubs/BusinessServer/bin/"
cd "$RUN"
nohup fastcgi-mono-server4 /socket=tcp:127.0.0.1:9000 /printlog=False \
    /applications=127.0.0.1:8080:/WebService:$ROOT/src,127.0.0.1:8080:/PayService:$ROOT/stubs/PayService,127.0.0.1:80:/WebService:$ROOT/stubs/BusinessServer,127.0.0.1:443:/WebService:$ROOT/stubs/BusinessServer \
    > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -p "$RUN/" -c "$ROOT/host/nginx.conf"

# The first request starts the application; wait until it answers.
for i in $(seq 1 60); do
    curl -sf -m 60 http://127.0.0.1:8080/WebService/LoginService.asmx/TestService >/dev/null && break
    sleep 1
done
echo "The site is at http://127.0.0.1:8080/WebService/ (LoginService.asmx, NewAccountService.asmx, ...)"

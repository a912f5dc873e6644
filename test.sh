#!/usr/bin/env bash
# The test command: installs what is missing on a new machine, builds the three projects and runs
# all the tests (net48, under Mono).
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v openssl >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete openssl
fi

# The stand-in for the campus web service (stubs/campus_service.py) answers for its host name on
# this machine, with a self-signed certificate that the machine (and so Mono) trusts.
host=software.campus.example
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
crt=/usr/local/share/ca-certificates/$host.crt
key=/etc/ssl/private/$host.key
if [ ! -f "$key" ] || ! openssl x509 -checkend 86400 -noout -in "$crt" >/dev/null 2>&1; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
        -keyout "$key" -out "$crt" 2>/dev/null
    update-ca-certificates >/dev/null
fi
python3 stubs/campus_service.py "$crt" "$key" &
server=$!
trap 'kill $server' EXIT
for i in $(seq 50); do
    (echo >/dev/tcp/127.0.0.1/443) 2>/dev/null && break
    sleep 0.2
done

# The stand-ins for cmd.exe, cscript, slmgr.vbs and ospp.vbs are found on PATH.
PATH="$PWD/stubs:$PATH" dotnet test tests/TALROTEC.Tests

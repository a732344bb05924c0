#!/usr/bin/env bash
# Starts the FOSI stand-in (this folder) in the background on https://127.0.0.1:<port>, with its
# state in <datadir>, unless something already answers on that port; returns once it answers.
# The first run makes a localhost certificate with openssl ($HOME/.belvanix/fosi-cert, one for
# every port and data folder) and adds it to the system store; update-ca-certificates' Mono hook
# (ca-certificates-mono) copies it into Mono's store. Log: <datadir>/sunucu.log, PID: <datadir>/sunucu.pid.
# Usage: bash stubs/Fosi/baslat.sh <port> <datadir>
set -euo pipefail
port=${1:?port}
veri=$(mkdir -p "$2" && cd "$2" && pwd)
dizin=$(cd "$(dirname "$0")" && pwd)
sert=$HOME/.belvanix/fosi-cert
guven=/usr/local/share/ca-certificates/belvanix-fosi-localhost.crt

cevapliyor() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if cevapliyor; then exit 0; fi

if [ ! -f "$sert/sertifika.pem" ]; then
  mkdir -p "$sert"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$sert/anahtar.pem" -out "$sert/sertifika.pem" 2>/dev/null
fi
if ! cmp -s "$sert/sertifika.pem" "$guven"; then
  cp "$sert/sertifika.pem" "$guven"
  update-ca-certificates >/dev/null 2>&1
fi

dll=$dizin/bin/Debug/net10.0/Fosi.dll
if [ ! -f "$dll" ] || [ -n "$(find "$dizin" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' -o -name '*.json' \) -newer "$dll")" ]; then
  dotnet build "$dizin/Fosi.csproj" -nologo -v q >/dev/null
fi

nohup dotnet "$dll" --urls "https://127.0.0.1:$port" --veri "$veri" \
  --Kestrel:Certificates:Default:Path="$sert/sertifika.pem" \
  --Kestrel:Certificates:Default:KeyPath="$sert/anahtar.pem" \
  >>"$veri/sunucu.log" 2>&1 </dev/null &
echo $! >"$veri/sunucu.pid"

for _ in $(seq 100); do
  if cevapliyor; then exit 0; fi
  if ! kill -0 "$(cat "$veri/sunucu.pid")" 2>/dev/null; then
    echo "FOSI stand-in did not start; see $veri/sunucu.log" >&2; exit 1
  fi
  sleep 0.2
done
echo "FOSI stand-in does not answer on port $port; see $veri/sunucu.log" >&2
exit 1

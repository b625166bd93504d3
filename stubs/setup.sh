#!/usr/bin/env bash
# Points api.viewer.example and downloads.example at this machine (/etc/hosts), makes a self-signed
# certificate for both that Mono trusts, makes the installer and song tool files the download host
# serves (from standin.cs), and starts server.py in the background unless it already answers. Needs root.
set -e
cd "$(dirname "$0")"
grep -q "downloads.example" /etc/hosts || echo "127.0.0.1 api.viewer.example downloads.example" >> /etc/hosts
if [ ! -f cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=downloads.example" \
    -addext "subjectAltName=DNS:api.viewer.example,DNS:downloads.example" -keyout key.pem -out cert.pem 2>/dev/null
  cp cert.pem /usr/local/share/ca-certificates/daldeRia-stubs.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
# stand-in installer and song tool (standin.cs), padded to the sizes desk_version.txt and GetSongTool expect
if [ ! -f photos/songtool.exe ]; then
  mcs -out:photos/standin.exe standin.cs >/dev/null
  for f in desk_setup:300000 songtool:30000; do
    cp photos/standin.exe photos/${f%:*}.exe && truncate -s ${f#*:} photos/${f%:*}.exe
  done
fi
if ! curl -sf -o /dev/null https://downloads.example/photos/desk_version.txt; then
  setsid nohup python3 server.py > server.log 2>&1 < /dev/null &
  for i in $(seq 50); do curl -sf -o /dev/null https://downloads.example/photos/desk_version.txt && break; sleep 0.2; done
fi

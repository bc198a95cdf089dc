#!/usr/bin/env bash
# Runs a command with the stand-ins of stubs/ in place: builds the user32, shell and game stand-ins,
# maps the outside services' host names to 127.0.0.1 in /etc/hosts, makes a local certificate
# authority trusted by the system and by Mono, starts services.py on 127.0.0.1:443 (or the
# server named by FENDANIX_STUB_SERVER), runs the command, then stops the server.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/out"
mkdir -p "$out"
hosts="launchermeta.mojang.com resources.download.minecraft.net meta.fabricmc.net api.modrinth.com api.adoptium.net login.microsoftonline.com user.auth.xboxlive.com xsts.auth.xboxlive.com api.minecraftservices.com"

gcc -shared -fPIC -o "$out/libuser32.so" "$here/user32.c"
gcc -shared -fPIC -o "$out/libshell.so" "$here/shell.c" -ldl
mcs -nologo -out:"$out/javaw.exe" "$here/javaw/Program.cs"

if [ ! -f "$out/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=FendaNix stub CA" \
    -keyout "$out/ca.key" -out "$out/ca.crt" 2>/dev/null
  san=$(for h in $hosts; do printf 'DNS:%s,' "$h"; done)
  openssl req -newkey rsa:2048 -nodes -subj "/CN=FendaNix stub services" -keyout "$out/server.key" -out "$out/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' "${san%,}" > "$out/ext.cnf"
  openssl x509 -req -in "$out/server.csr" -CA "$out/ca.crt" -CAkey "$out/ca.key" -CAcreateserial -days 3650 \
    -extfile "$out/ext.cnf" -out "$out/server.crt" 2>/dev/null
fi
if ! cmp -s "$out/ca.crt" /usr/local/share/ca-certificates/fendanix-stub-ca.crt; then
  cp "$out/ca.crt" /usr/local/share/ca-certificates/fendanix-stub-ca.crt
  update-ca-certificates > /dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt > /dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt > /dev/null
fi
for h in $hosts; do grep -q "^127.0.0.1 $h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts; done

python3 "${FENDANIX_STUB_SERVER:-$here/services.py}" "$out/server.crt" "$out/server.key" "$out/javaw.exe" > "$out/services.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 50); do grep -q listening "$out/services.log" 2>/dev/null && break; sleep 0.2; done

export LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$out/libshell.so"
export BROWSER="$here/browser.sh"
export MONO_IOMAP=all
"$@"

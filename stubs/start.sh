#!/usr/bin/env bash
# The README's start command (run as root): builds the launcher with the stand-in keys, sets up the
# stand-ins in .standin/ (a Steam library holding the stand-in game, a home folder with Zomboid/,
# Mono's registry values for Steam), points the servers' host names at 127.0.0.1 with a throw-away
# certificate, starts stubs/standin_server.py, and runs the launcher (under Xvfb when DISPLAY is not
# set). Stopping this script stops everything it started and takes the host names and the CA back out.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
work=$top/.standin
hosts="mods.valtario.example mirror.valtario.example mod-archives.example mods.mirror-one.example files.mirror-two.example mods-mirror.example play-server.example valtario.example zedhaven.example gamepack-host.example api.github.com github.com"

need=()
command -v mono >/dev/null || need+=(mono-devel)
command -v Xvfb >/dev/null || need+=(xvfb)
[ -e /usr/lib/libgdiplus.so ] || need+=(libgdiplus)
command -v openssl >/dev/null || need+=(openssl)
command -v gcc >/dev/null || need+=(gcc)
command -v cert-sync >/dev/null || need+=(ca-certificates-mono)
if [ ${#need[@]} -gt 0 ]; then apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null; fi

dotnet build "$top/src/LandaVel.csproj" -p:StandIn=true -o "$work/bin" -nologo -v quiet
[ -d "$work/data" ] || cp -r "$top/stubs/standin" "$work/data"
mkdir -p "$work/data/publish"; cp "$work/bin/LandaVel.exe" "$work/data/publish/"

# Steam: a library with the game, and Mono's registry values for a signed-in user.
steam=$work/steam
game=$steam/steamapps/common/ProjectZomboid
mkdir -p "$game" "$steam/steamapps/workshop/content/108600"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' "$steam" > "$steam/steamapps/libraryfolders.vdf"
cp -n "$top/stubs/game/ProjectZomboid64.json" "$game/"
cp "$top/stubs/game/ProjectZomboid64.exe" "$game/"
gcc -shared -fPIC -O2 -o "$game/steam_api64.dll" "$top/stubs/steam/steam_api.c" -ldl -lpthread
gcc -shared -fPIC -O2 -o "$work/libkernel32.so" "$top/stubs/steam/kernel32.c" -ldl
python3 -c 'import sys, zipfile; zipfile.ZipFile(sys.argv[1], "w").write(sys.argv[2], "zombie/GitVersion.class")' "$game/projectzomboid.jar" "$top/stubs/game/GitVersion.class"
home=$work/home
mkdir -p "$home/Zomboid"
[ -f "$home/Zomboid/options.ini" ] || printf 'version=8\ntextureCompression=false\nuiRenderFPS=60\nuncappedFPS=false\n' > "$home/Zomboid/options.ini"
sleep infinity & steam_pid=$!
registry=$home/.mono/registry/CurrentUser/software/valve/steam
mkdir -p "$registry/activeprocess"
printf '<values>\n<value name="SteamPath"\ntype="string">%s</value>\n</values>\n' "$steam" > "$registry/values.xml"
printf '<values>\n<value name="pid"\ntype="int">%s</value>\n<value name="ActiveUser"\ntype="int">%s</value>\n</values>\n' \
  "$steam_pid" "${STANDIN_STEAM_USER:-12345}" > "$registry/activeprocess/values.xml"

# The servers: a throw-away CA trusted by Mono, one certificate for every host name, /etc/hosts.
tls=$work/tls
mkdir -p "$tls"
if [ ! -f "$tls/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Valtario stand-in CA" -keyout "$tls/ca.key" -out "$tls/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=valtario stand-in" -keyout "$tls/server.key" -out "$tls/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\n' "$(for h in $hosts; do printf 'DNS:%s,' "$h"; done | sed 's/,$//')" > "$tls/san.ext"
  openssl x509 -req -in "$tls/server.csr" -CA "$tls/ca.crt" -CAkey "$tls/ca.key" -CAcreateserial -days 30 -extfile "$tls/san.ext" -out "$tls/server.crt" 2>/dev/null
fi
cp "$tls/ca.crt" /usr/local/share/ca-certificates/valtario-standin.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
sed -i '/# valtario-standin$/d' /etc/hosts
echo "127.0.0.1 $hosts # valtario-standin" >> /etc/hosts

python3 "$top/stubs/standin_server.py" --data "$work/data" --game "$game" --cert "$tls/server.crt" --key "$tls/server.key" \
  > "$work/server.log" 2>&1 & server_pid=$!
launcher= xvfb=
cleanup() {
  [ -z "$launcher" ] || kill "$launcher" 2>/dev/null || true
  pkill -f "^[^ ]*mono[^ ]* $work/bin/LandaVel\.exe" 2>/dev/null || true
  kill "$server_pid" "$steam_pid" $xvfb 2>/dev/null || true
  sed -i '/# valtario-standin$/d' /etc/hosts
  rm -f /usr/local/share/ca-certificates/valtario-standin.crt
  update-ca-certificates >/dev/null 2>&1 || true
  ca=$(openssl x509 -in "$tls/ca.crt" -outform DER | sha256sum)
  for f in /usr/share/.mono/certs/Trust/*.cer; do [ "$(sha256sum < "$f")" != "$ca" ] || rm -f "$f"; done
}
trap cleanup EXIT
trap 'exit 130' INT TERM
sleep 1

export HOME=$home MONO_IOMAP=all LD_PRELOAD=$work/libkernel32.so
export STANDIN_WORKSHOP_FETCH="python3 $top/stubs/steam/workshop_fetch.py --ca $tls/ca.crt"
echo "Stand-ins up: game $game, home $home, server log $work/server.log, uploads $work/received"
if [ -z "${DISPLAY:-}" ]; then
  n=99; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 & xvfb=$!
  export DISPLAY=:$n
  sleep 1
fi
echo "Launcher on display $DISPLAY (DISPLAY=$DISPLAY import -window root shot.png takes a screenshot)"
# A launcher that updates itself exits and its staged copy takes over, so wait for that one too.
run='mono "$0" "$@"; while pgrep -f "^[^ ]*mono[^ ]* $0" >/dev/null; do sleep 1; done'
bash -c "$run" "$work/bin/LandaVel.exe" "$@" & launcher=$!
wait "$launcher"

#!/usr/bin/env bash
# The README's start command. Stands in for the update server and the Java download with
# Python's own `python3 -m http.server` on 127.0.0.1, serving stubs/served/ (a stand-in
# Launcher.jar, a Java zip laid out as the real download holding the javaw.exe stand-in, and a
# Launcher.exe if one is put there), then starts the launcher from stubs/install/ with its three
# addresses pointed at that server. Needs an X display (xvfb-run here).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
served="$root/stubs/served"
install="$root/stubs/install"

dotnet build "$root/src/FenneVan.csproj" -nologo -v q -o "$root/stubs/bin/FenneVan"
dotnet build "$root/stubs/javaw.csproj" -nologo -v q -o "$root/stubs/bin/javaw"

mkdir -p "$served" "$install"
[ -f "$served/Launcher.jar" ] || head -c 4096 /dev/urandom > "$served/Launcher.jar"
jre=$(mktemp -d)
mkdir -p "$jre/jdk-21.0.5+11-jre/bin"
cp "$root/stubs/bin/javaw/javaw.exe" "$jre/jdk-21.0.5+11-jre/bin/"
rm -f "$served/jre21.zip"
(cd "$jre" && python3 -m zipfile -c "$served/jre21.zip" jdk-21.0.5+11-jre)
rm -rf "$jre"

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$served" &
server=$!
trap 'kill $server' EXIT

cp "$root/stubs/bin/FenneVan/FenneVan.exe" "$install/"
url="http://127.0.0.1:$port"
cat > "$install/FenneVan.exe.config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="LAUNCHER_EXE_URL" value="$url/Launcher.exe" />
    <add key="LAUNCHER_JAR_URL" value="$url/Launcher.jar" />
    <add key="ADOPTIUM_JRE21_URL" value="$url/jre21.zip" />
  </appSettings>
</configuration>
CONFIG
cd "$install"
mono FenneVan.exe
# A self-update goes on in new processes (the downloaded .exe, then this one again): wait for them.
while pgrep -f "$install/FenneVan.exe" > /dev/null; do sleep 1; done

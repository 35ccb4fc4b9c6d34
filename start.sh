#!/usr/bin/env bash
# Builds WelviFen, lays out run/ and starts the service there under mono-service;
# "./start.sh stop" stops it.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
run=$PWD/run
if [ "$1" = stop ]; then
    kill "$(cat "$run/WelviFen.lock")"
    exit
fi
dotnet build -c Release WelviFen.csproj
mkdir -p "$run"
cp bin/Release/net48/* "$run/"
# WelviFen reads its settings from the soft-key server's Server.exe.config
[ -f "$run/Server.exe" ] || touch "$run/Server.exe"
[ -f "$run/Server.exe.config" ] || cat > "$run/Server.exe.config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="ServerPort" value="11108" />
    <add key="ProxyServer" value="" />
  </appSettings>
</configuration>
CONFIG
mono-service -l:"$run/WelviFen.lock" -d:"$run" "$run/WelviFen.exe"
echo "WelviFen started; log: $run/Log/"

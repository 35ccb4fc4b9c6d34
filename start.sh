#!/usr/bin/env bash
# Builds WelviFen, lays out run/ with the stand-in soft-key service (README), registers that service
# and starts WelviFen there under mono-service; "./start.sh stop" stops what runs from run/.
set -e
cd "$(dirname "$0")"
run=$PWD/run
export MONO_IOMAP=all MONO_REGISTRY_PATH=$run/registry
if [ "$1" = stop ]; then
    for lock in "$run"/*.lock; do
        kill "$(cat "$lock")" || true
    done
    exit
fi
dotnet build -c Release WelviFen.csproj
mkdir -p "$run"
cp bin/Release/net48/* bin/standins/1.0.0.0/{EVMETORKeyService.exe,Server.exe,Server.BLL.dll} "$run/"
[ -f "$run/Server.exe.config" ] || cat > "$run/Server.exe.config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="ServerPort" value="11108" />
    <add key="ProxyServer" value="" />
  </appSettings>
</configuration>
CONFIG
csharp -r:"$run/WelviFen.exe" -e "new WelviFen.ServiceUpdate().InstallService(new System.Collections.Hashtable(), \"$run/EVMETORKeyService.exe\");"
mono-service -l:"$run/WelviFen.lock" -d:"$run" "$run/WelviFen.exe"
echo "WelviFen started; log: $run/Log/"

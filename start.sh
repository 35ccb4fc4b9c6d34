#!/usr/bin/env bash
# Builds WelviFen, lays out run/ with the stand-ins (README): the soft-key service beside WelviFen.exe,
# the license service in run/License, the update servers' stand-in serving run/updates; registers
# both services, starts the license service, the update server and WelviFen under mono-service.
# "./start.sh stop" stops what runs from run/.
set -e
shopt -s nullglob
cd "$(dirname "$0")"
run=$PWD/run
export MONO_IOMAP=all MONO_REGISTRY_PATH=$run/registry
if [ "$1" = stop ]; then
    for lock in "$run"/*.lock "$run"/License/*.lock; do
        kill "$(cat "$lock")" || true
    done
    exit
fi
dotnet build -c Release WelviFen.csproj
mkdir -p "$run/License" "$run/updates"
cp bin/Release/net48/* bin/standins/libkernel32.so bin/standins/1.0.0.0/{EVMETORKeyService.exe,Server.exe,Server.BLL.dll} "$run/"
cp bin/standins/1.0.0.0/{LicenseService.exe,ServiceConfig.exe} "$run/License/"
[ -f "$run/Server.exe.config" ] || cat > "$run/Server.exe.config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="ServerPort" value="11108" />
    <add key="ProxyServer" value="http://127.0.0.1:18468" />
  </appSettings>
</configuration>
CONFIG
csharp -r:"$run/WelviFen.exe" -e "var s = new WelviFen.ServiceUpdate();
s.InstallService(new System.Collections.Hashtable(), \"$run/EVMETORKeyService.exe\");
s.InstallService(new System.Collections.Hashtable(), \"$run/License/LicenseService.exe\");
WelviFen.ServiceUpdate.ServiceStart(\"EVMETORLicenseService\");"
mono bin/standins/1.0.0.0/UpdateServer.exe 18468 "$run/updates" &
echo $! > "$run/UpdateServer.lock"
mono-service -l:"$run/WelviFen.lock" -d:"$run" "$run/WelviFen.exe"
echo "WelviFen started; log: $run/Log/"

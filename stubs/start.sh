#!/bin/sh
# Starts IIS Monitor 3 on this machine with the stand-ins: this machine's id as MachineGuid, the
# licence-server stand-in on 127.0.0.1 (the exe's config is pointed at it), the stand-in %WINDIR%
# (PowerShell, Task Scheduler, IIS) as the working folder and %SystemDrive% for the sites' files.
set -e
here=$(dirname "$(readlink -f "$0")")
root=$(dirname "$here")
export PATH="$PATH:$HOME/.dotnet/tools"
export SystemDrive="${SystemDrive:-$HOME/IISMonitorSystemDrive}"
for folder in logs/LogFiles/W3SVC1 logs/LogFiles/W3SVC2 logs/LogFiles/W3SVC3 wwwroot webdav shared archive; do
    mkdir -p "$SystemDrive/inetpub/$folder"
done
export MONO_IOMAP=all
"$here/machine-guid.sh"
dotnet build -v q -nologo "$root/IISMonitor.csproj" >/dev/null
exe="$root/bin/Debug/net48/IISMonitor.exe"
sed 's#https://licensing.example/iis-monitor-3/activate#http://127.0.0.1:8765/activate#' "$root/src/App.config" > "$exe.config"
python3 "$here/licence-server.py" 8765 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
cd "$here/Windows"
mono "$exe" "$@"

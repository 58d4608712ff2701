#!/bin/sh
# Stand-in for Windows' machine identity: records this machine's id (/etc/machine-id) as
# HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid in Mono's file-backed registry, where the
# licensing identity reads it (WMI is not implemented in Mono).
set -e
id=$(sed -E 's/^(.{8})(.{4})(.{4})(.{4})(.{12}).*$/\1-\2-\3-\4-\5/' /etc/machine-id)
csharp -e "using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Microsoft\\Cryptography\")) key.SetValue(\"MachineGuid\", \"$id\");"

# Stand-in for the Windows Get-Counter cmdlet (Microsoft.PowerShell.Diagnostics, Windows performance
# counters) on Linux, where PowerShell 7 has no Get-Counter. It answers only the host counters the
# IIS Monitor engine reads, measured from /proc over a short interval:
#   \Processor(_Total)\% Processor Time          \Memory\Available MBytes
#   \PhysicalDisk(_Total)\Avg. Disk sec/Transfer  \Network Interface(*)\Bytes Sent/sec and \Bytes Received/sec
# Results are shaped like the real ones: one sample set whose CounterSamples carry Path
# (\\computer\set(instance)\counter, lower case), InstanceName and CookedValue. Any other path (for
# example the IIS counter sets Web Service, HTTP Service Request Queues or Process(w3wp)) gets the
# real cmdlet's non-terminating "object was not found" error, and the valid paths are still answered.

$script:IntervalMilliseconds = 500

function Read-ProcSnapshot {
    $cpu = ([IO.File]::ReadAllLines('/proc/stat')[0] -split '\s+')[1..8] | ForEach-Object { [double]$_ }
    $disks = @{}
    foreach ($line in [IO.File]::ReadAllLines('/proc/diskstats')) {
        $f = $line.Trim() -split '\s+'
        # Whole disks only: partitions have no /sys/block entry of their own.
        if ($f[2] -notmatch '^(loop|ram)' -and [IO.Directory]::Exists("/sys/block/$($f[2])")) {
            $disks[$f[2]] = @(([double]$f[3] + [double]$f[7]), ([double]$f[6] + [double]$f[10]))
        }
    }
    $nics = @{}
    foreach ($line in [IO.File]::ReadAllLines('/proc/net/dev') | Select-Object -Skip 2) {
        $name, $data = $line.Split(':', 2)
        $name = $name.Trim()
        if ($name -eq 'lo') { continue }
        $f = $data.Trim() -split '\s+'
        $nics[$name] = @([double]$f[0], [double]$f[8])
    }
    @{ Cpu = $cpu; Disks = $disks; Nics = $nics; Time = [DateTime]::UtcNow }
}

function Get-MemoryAvailableMB {
    foreach ($line in [IO.File]::ReadAllLines('/proc/meminfo')) {
        if ($line -match '^MemAvailable:\s+(\d+)') { return [Math]::Floor([double]$Matches[1] / 1024) }
    }
}

function New-CounterSample([string]$Set, [string]$Instance, [string]$Name, [double]$Value) {
    $instancePart = ''
    if ($Instance) { $instancePart = "($Instance)" }
    [pscustomobject]@{
        Path         = ('\\' + [Environment]::MachineName + '\' + $Set + $instancePart + '\' + $Name).ToLowerInvariant()
        InstanceName = $Instance.ToLowerInvariant()
        CookedValue  = $Value
        Timestamp    = [DateTime]::Now
    }
}

function Get-Counter {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Counter)
    $first = Read-ProcSnapshot
    Start-Sleep -Milliseconds $script:IntervalMilliseconds
    $second = Read-ProcSnapshot
    $seconds = ($second.Time - $first.Time).TotalSeconds
    $samples = New-Object System.Collections.Generic.List[object]
    foreach ($path in $Counter) {
        if ($path -notmatch '^\\(?<set>[^\\(]+)(\((?<instance>[^)]*)\))?\\(?<name>[^\\]+)$') { $key = '' }
        else { $key = ($Matches.set + '\' + $Matches.name).ToLowerInvariant() }
        $instance = [string]$Matches.instance
        switch ($key) {
            'processor\% processor time' {
                $total = 0.0; for ($i = 0; $i -lt 8; $i++) { $total += $second.Cpu[$i] - $first.Cpu[$i] }
                $idle = ($second.Cpu[3] - $first.Cpu[3]) + ($second.Cpu[4] - $first.Cpu[4])
                $busy = 0.0; if ($total -gt 0) { $busy = 100.0 * ($total - $idle) / $total }
                $samples.Add((New-CounterSample 'Processor' '_Total' '% Processor Time' $busy))
            }
            'memory\available mbytes' { $samples.Add((New-CounterSample 'Memory' '' 'Available MBytes' (Get-MemoryAvailableMB))) }
            'physicaldisk\avg. disk sec/transfer' {
                $transfers = 0.0; $milliseconds = 0.0
                foreach ($disk in $second.Disks.Keys) {
                    if (-not $first.Disks.ContainsKey($disk)) { continue }
                    $transfers += $second.Disks[$disk][0] - $first.Disks[$disk][0]
                    $milliseconds += $second.Disks[$disk][1] - $first.Disks[$disk][1]
                }
                $latency = 0.0; if ($transfers -gt 0) { $latency = $milliseconds / $transfers / 1000.0 }
                $samples.Add((New-CounterSample 'PhysicalDisk' '_Total' 'Avg. Disk sec/Transfer' $latency))
            }
            { $_ -eq 'network interface\bytes sent/sec' -or $_ -eq 'network interface\bytes received/sec' } {
                $column = 0; $name = 'Bytes Received/sec'
                if ($key -eq 'network interface\bytes sent/sec') { $column = 1; $name = 'Bytes Sent/sec' }
                foreach ($nic in $second.Nics.Keys) {
                    if (-not $first.Nics.ContainsKey($nic) -or $nic -notlike $instance) { continue }
                    $rate = ($second.Nics[$nic][$column] - $first.Nics[$nic][$column]) / $seconds
                    $samples.Add((New-CounterSample 'Network Interface' $nic $name $rate))
                }
            }
            default {
                $exception = New-Object System.Exception('The specified object was not found on the computer.')
                $PSCmdlet.WriteError((New-Object System.Management.Automation.ErrorRecord($exception, 'CounterApiError,Microsoft.PowerShell.Commands.GetCounterCommand', 'InvalidResult', $path)))
            }
        }
    }
    if ($samples.Count -gt 0) {
        [pscustomobject]@{ Timestamp = [DateTime]::Now; CounterSamples = $samples.ToArray() }
    }
}

Export-ModuleMember -Function Get-Counter

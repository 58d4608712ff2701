# Stand-in for the Windows "ScheduledTasks" module (Task Scheduler) on Linux.
# Only the cmdlets and parameters the IIS Monitor scripts use. Tasks have no triggers; each is a
# JSON file in <stand-in Windows>/System32/Tasks. A started action runs detached (setsid, stdio on
# /dev/null); its PID and /proc start time are recorded. State is Running while that process
# lives, otherwise Ready. Stop-ScheduledTask kills the task's process group.

$script:TaskRoot = [IO.Path]::Combine($PSScriptRoot, '..', '..', '..', '..', 'Tasks')

function Get-TaskFile([string]$Name) {
    $safe = $Name -replace '[\\/:*?"<>|]', '_'
    [IO.Path]::Combine($script:TaskRoot, $safe + '.json')
}

function Read-Task([string]$Name) {
    $file = Get-TaskFile $Name
    if (-not (Test-Path -LiteralPath $file -PathType Leaf)) { return $null }
    Get-Content -LiteralPath $file -Raw | ConvertFrom-Json
}

function Write-Task($Task) {
    if (-not (Test-Path -LiteralPath $script:TaskRoot)) { New-Item -ItemType Directory -Path $script:TaskRoot -Force | Out-Null }
    $file = Get-TaskFile $Task.TaskName
    $tmp = $file + '.tmp'
    Set-Content -LiteralPath $tmp -Value ($Task | ConvertTo-Json -Depth 4) -Encoding utf8
    Move-Item -LiteralPath $tmp -Destination $file -Force
}

# /proc start time of a live (non-zombie) process, or $null.
function Get-ProcStart([int]$ProcessId) {
    if ($ProcessId -le 0) { return $null }
    try { $stat = [IO.File]::ReadAllText("/proc/$ProcessId/stat") } catch { return $null }
    $fields = $stat.Substring($stat.LastIndexOf(')') + 2).Split(' ')
    if ($fields[0] -eq 'Z' -or $fields[0] -eq 'X') { return $null }
    $fields[19]
}

function Test-TaskRunning($Task) {
    if (-not $Task.Pid) { return $false }
    $start = Get-ProcStart ([int]$Task.Pid)
    ($null -ne $start) -and ($start -eq [string]$Task.StartTime)
}

function Write-NotFound([System.Management.Automation.PSCmdlet]$Cmdlet, [string]$Name) {
    $ex = New-Object System.Management.Automation.ItemNotFoundException("No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$Name'.")
    $Cmdlet.WriteError((New-Object System.Management.Automation.ErrorRecord($ex, 'CmdletizationQuery_NotFound_TaskName', 'ObjectNotFound', $Name)))
}

function New-ScheduledTaskAction {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Execute, [string]$Argument, [string]$WorkingDirectory)
    [pscustomobject]@{ Execute = $Execute; Arguments = $Argument; WorkingDirectory = $WorkingDirectory }
}

function New-ScheduledTaskSettingsSet {
    [CmdletBinding()]
    param([TimeSpan]$ExecutionTimeLimit, [switch]$AllowStartIfOnBatteries, [switch]$DontStopIfGoingOnBatteries,
          [string]$MultipleInstances = 'IgnoreNew')
    [pscustomobject]@{ ExecutionTimeLimit = [string]$ExecutionTimeLimit; MultipleInstances = $MultipleInstances }
}

function New-ScheduledTaskPrincipal {
    [CmdletBinding()]
    param([string]$UserId, [string]$LogonType, [string]$RunLevel)
    [pscustomobject]@{ UserId = $UserId; LogonType = $LogonType; RunLevel = $RunLevel }
}

function Register-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$TaskName, [Parameter(Mandatory)]$Action,
          $Settings, $Principal, [string]$Description, [switch]$Force)
    $old = Read-Task $TaskName
    if ($old -and -not $Force) { throw "Cannot create a file when that file already exists. (task '$TaskName')" }
    $a = @($Action)[0]
    $task = [pscustomobject]@{
        TaskName = $TaskName; Description = $Description
        Execute = $a.Execute; Arguments = $a.Arguments; WorkingDirectory = $a.WorkingDirectory
        Settings = $Settings; Principal = $Principal
        Pid = 0; StartTime = ''
    }
    if ($old) { $task.Pid = $old.Pid; $task.StartTime = $old.StartTime }
    Write-Task $task
    Get-ScheduledTask -TaskName $TaskName
}

function Get-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$TaskName)
    $task = Read-Task $TaskName
    if (-not $task) { Write-NotFound $PSCmdlet $TaskName; return }
    $state = 'Ready'
    if (Test-TaskRunning $task) { $state = 'Running' }
    [pscustomobject]@{ TaskName = $task.TaskName; TaskPath = '\'; State = $state; Description = $task.Description }
}

# Splits a Windows command line (double quotes group, \" is a literal quote).
function Split-CommandLine([string]$Line) {
    $parts = New-Object System.Collections.Generic.List[string]
    $cur = New-Object System.Text.StringBuilder
    $inQuote = $false; $have = $false
    for ($i = 0; $i -lt $Line.Length; $i++) {
        $c = $Line[$i]
        if ($c -eq '\' -and $i + 1 -lt $Line.Length -and $Line[$i + 1] -eq '"') { [void]$cur.Append('"'); $i++; $have = $true }
        elseif ($c -eq '"') { $inQuote = -not $inQuote; $have = $true }
        elseif (-not $inQuote -and [char]::IsWhiteSpace($c)) {
            if ($have) { $parts.Add($cur.ToString()); [void]$cur.Clear(); $have = $false }
        }
        else { [void]$cur.Append($c); $have = $true }
    }
    if ($have) { $parts.Add($cur.ToString()) }
    , $parts.ToArray()
}

function Start-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$TaskName)
    $task = Read-Task $TaskName
    if (-not $task) { Write-NotFound $PSCmdlet $TaskName; return }
    if (Test-TaskRunning $task) { return }   # MultipleInstances IgnoreNew
    $dir = $task.WorkingDirectory
    if (-not $dir) { $dir = [IO.Path]::GetFullPath([IO.Path]::Combine($script:TaskRoot, '..')) }
    $psi = New-Object System.Diagnostics.ProcessStartInfo('/bin/sh')
    $psi.UseShellExecute = $false
    $psi.RedirectStandardOutput = $true
    $psi.RedirectStandardInput = $true
    $psi.RedirectStandardError = $true
    foreach ($x in @('-c', 'cd "$1" || exit 1; shift; setsid "$@" </dev/null >/dev/null 2>&1 & echo $!', 'sh', $dir, $task.Execute)) { $psi.ArgumentList.Add($x) }
    foreach ($x in (Split-CommandLine $task.Arguments)) { $psi.ArgumentList.Add($x) }
    $p = [System.Diagnostics.Process]::Start($psi)
    $out = $p.StandardOutput.ReadToEnd()
    $p.WaitForExit()
    $childPid = 0
    if ($p.ExitCode -ne 0 -or -not [int]::TryParse($out.Trim(), [ref]$childPid)) {
        throw "The task '$TaskName' could not be started: $($p.StandardError.ReadToEnd())"
    }
    $task.Pid = $childPid
    $task.StartTime = [string](Get-ProcStart $childPid)
    Write-Task $task
}

function Stop-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$TaskName)
    $task = Read-Task $TaskName
    if (-not $task) { Write-NotFound $PSCmdlet $TaskName; return }
    if (Test-TaskRunning $task) {
        & /bin/sh -c 'kill -KILL "-$1" 2>/dev/null || kill -KILL "$1" 2>/dev/null' sh ([string]$task.Pid)
        for ($i = 0; $i -lt 50 -and (Test-TaskRunning $task); $i++) { Start-Sleep -Milliseconds 100 }
    }
}

function Unregister-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess, ConfirmImpact = 'High')]
    param([Parameter(Mandatory, Position = 0)][string]$TaskName)
    $file = Get-TaskFile $TaskName
    if (-not (Test-Path -LiteralPath $file -PathType Leaf)) { Write-NotFound $PSCmdlet $TaskName; return }
    if ($PSCmdlet.ShouldProcess($TaskName, 'Unregister scheduled task')) { Remove-Item -LiteralPath $file -Force }
}

Export-ModuleMember -Function New-ScheduledTaskAction, New-ScheduledTaskSettingsSet, New-ScheduledTaskPrincipal,
    Register-ScheduledTask, Get-ScheduledTask, Start-ScheduledTask, Stop-ScheduledTask, Unregister-ScheduledTask

# AI Creations Now IIS Monitor 3 - removes the temporary engine (Engine\Uninstall-Engine.ps1).
# Stops any worker and its network trace, unregisters the exact scheduled task and deletes the
# Engine folder this script runs from. Sessions, Packages and the Control folder are kept. Quiet on
# success; INCOMPLETE or FORCED in the output tells the app that removal or finalization needs attention.
param([switch]$PriorStopFailed)

$ErrorActionPreference = 'Stop'
# Failures reach the app as a plain message on stderr with exit code 1.
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
Import-Module (Join-Path $PSScriptRoot 'IISMonitor.Common.psm1') -Force

$engine = $PSScriptRoot
# The folder cannot be deleted while it is the working directory.
Set-Location -LiteralPath ([IO.Path]::GetTempPath())
$taskName = Get-WorkerTaskName
$notes = New-Object System.Collections.Generic.List[string]
# Without settings (a half-prepared engine) there is no session to finalize; the task and folder still go.
$context = $null
if (Test-Path -LiteralPath (Join-PathParts @($engine, 'Config', 'settings.json'))) { $context = Get-EngineContext }

if ((Get-WorkerTaskState) -eq 'Running') {
    # A worker still running gets a short chance to finalize unless the stop step already failed.
    if (-not $PriorStopFailed -and $null -ne $context) {
        [IO.File]::WriteAllText($context.StopFile, (Get-IsoNow))
        [void](Wait-WorkerTaskState { param($s) $s -ne 'Running' } 3)
    }
    if ((Get-WorkerTaskState) -eq 'Running') {
        Stop-ScheduledTask -TaskName $taskName
        [void](Wait-WorkerTaskState { param($s) $s -ne 'Running' } 3)
    }
}
if ($null -ne $context) {
    # The task action's process is the worker; end it by its recorded id if it outlived the task stop.
    if (Test-Path -LiteralPath $context.WorkerPidFile) {
        $worker = Get-Process -Id ([int][IO.File]::ReadAllText($context.WorkerPidFile)) -ErrorAction SilentlyContinue
        if ($null -ne $worker -and $worker.ProcessName -match '^(powershell|pwsh)') {
            Stop-Process -Id $worker.Id -Force
            [void]$worker.WaitForExit(3000)
        }
    }
    if (Set-InterruptedSessionState $context 'STOPPED - FINALIZATION INCOMPLETE' `
            'INCOMPLETE: The monitoring worker was ended before it finalized this session.' 'Worker ended by engine removal.') {
        $notes.Add('FORCED: the monitoring worker was ended before it finalized its session.')
    }
}

# The worker's kernel network trace outlives a worker that was ended.
[void](Stop-NetworkCapture)
if ($null -ne (Get-WorkerTask)) { Unregister-ScheduledTask -TaskName $taskName -Confirm:$false }
if ($null -ne (Get-WorkerTask)) { $notes.Add("INCOMPLETE: the scheduled task '$taskName' could not be removed.") }

# Deletion is retried briefly: the worker process may still be releasing IISMonitor.Runtime.exe.
$deadline = [DateTime]::UtcNow.AddSeconds(5)
while ([IO.Directory]::Exists($engine)) {
    try { [IO.Directory]::Delete($engine, $true) }
    catch {
        if ([DateTime]::UtcNow -ge $deadline) { $notes.Add("INCOMPLETE: the engine folder could not be removed: $($_.Exception.Message)"); break }
        Start-Sleep -Milliseconds 250
    }
}
if ($notes.Count -gt 0) { Write-Output ($notes -join ' ') }
exit 0

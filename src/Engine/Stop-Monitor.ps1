# AI Creations Now IIS Monitor 3 - asks a running worker to finalize its session (Engine\Stop-Monitor.ps1).
# Runs on every Stop & Finalize and on every close of the app. When no worker runs it exits quietly and
# touches nothing. Otherwise it leaves a stop request, which the worker sees within one cycle, and
# waits until the worker has published its final State and the task has left Running.

$ErrorActionPreference = 'Stop'
# Failures reach the app as a plain message on stderr with exit code 1.
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
Import-Module (Join-Path $PSScriptRoot 'IISMonitor.Common.psm1') -Force

if ((Get-WorkerTaskState) -ne 'Running') { exit 0 }
$context = Get-EngineContext
[IO.File]::WriteAllText($context.StopFile, (Get-IsoNow))
$state = Wait-WorkerTaskState { param($s) $s -ne 'Running' } 40

$final = ''
if (Test-Path -LiteralPath $context.RunFile) {
    $metrics = Join-Path ([string](Read-JsonFile $context.RunFile).SessionDirectory) 'LIVE_METRICS.json'
    if (Test-Path -LiteralPath $metrics) { $final = [string](Read-JsonFile $metrics).State }
}
if ($state -eq 'Running' -or @('COMPLETED', 'STOPPED GRACEFULLY BY REQUEST') -notcontains $final) {
    Write-Output "WARNING: graceful finalization of the monitoring session could not be confirmed (task state $state, session state '$final')."
}
else {
    Write-Output "Monitoring finalized: $final."
}
exit 0

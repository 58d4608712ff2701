# AI Creations Now IIS Monitor 3 - the scheduled task's action (Engine\TaskRunner.ps1).
# Runs the monitoring worker in this process. When the worker fails, the failure is recorded in the
# session (a final FAILED State, ERRORS_COMPACT.txt, TASK_STATUS.txt) so the session does not look
# active after the task has ended.

$ErrorActionPreference = 'Stop'
try {
    & (Join-Path $PSScriptRoot 'MonitorCore.ps1')
}
catch {
    $failure = $_
    try {
        Import-Module (Join-Path $PSScriptRoot 'IISMonitor.Common.psm1') -Force
        [void](Set-InterruptedSessionState (Get-EngineContext) 'FAILED - WORKER STOPPED UNEXPECTEDLY' `
            ('CRITICAL: The monitoring worker stopped unexpectedly: ' + $failure.Exception.Message) `
            (($failure.Exception.Message + ' ' + $failure.ScriptStackTrace) -replace '\s+', ' '))
    }
    catch { }
    exit 1
}
exit 0

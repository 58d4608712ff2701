# AI Creations Now IIS Monitor 3 - starts a monitoring session (Engine\Start-Monitor.ps1).
# Creates the session folder and its start files, stores the run settings for the worker in
# Engine\Config\run.json and starts the scheduled task, whose action runs the worker.
param([int]$DurationHours, [string]$SelectedSitesBase64)

$ErrorActionPreference = 'Stop'
# Failures reach the app as a plain message on stderr with exit code 1.
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
Import-Module (Join-Path $PSScriptRoot 'IISMonitor.Common.psm1') -Force

$context = Get-EngineContext
if ($DurationHours -lt 0) { throw "The monitoring duration must not be negative: $DurationHours." }

# The GUI passes Base64 of a UTF-8 JSON array of site names.
$json = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($SelectedSitesBase64))
$requested = @((ConvertFrom-Json $json) | ForEach-Object { ([string]$_).Trim() } | Where-Object { $_.Length -gt 0 })
$definitions = @(Get-IISSiteDefinitions)
$sites = New-Object System.Collections.Generic.List[object]
foreach ($name in $requested) {
    $site = $definitions | Where-Object { $_.Name -eq $name } | Select-Object -First 1
    if ($null -eq $site) { throw "The selected IIS site was not found in the IIS configuration: $name" }
    if (-not ($sites | Where-Object { $_.Name -eq $site.Name })) { $sites.Add($site) }
}
if ($sites.Count -eq 0) { throw 'No IIS site was selected for monitoring.' }

$taskState = Get-WorkerTaskState
if ($taskState -eq 'MISSING') { throw 'The monitoring task is not registered. Reopen the monitor so it can prepare its engine.' }
if ($taskState -eq 'Running') { throw 'Monitoring is already running.' }

# The session folder is named after the local start time; a second start within the same second waits for the next one.
while ($true) {
    $started = [DateTime]::Now
    $session = Join-Path $context.Sessions ('IISMonitor_' + $started.ToString('yyyyMMdd-HHmmss', [Globalization.CultureInfo]::InvariantCulture))
    if (-not (Test-Path -LiteralPath $session)) { break }
    Start-Sleep -Milliseconds 300
}
[void][IO.Directory]::CreateDirectory($session)
$startedIso = $started.ToString('o', [Globalization.CultureInfo]::InvariantCulture)
$trace = Join-Path $session 'INITIALIZATION_TRACE.txt'
Add-TextLines $trace @("$(Get-ProductBanner) - INITIALIZATION TRACE", '===================================================',
    "$startedIso Start requested: $DurationHours hour(s), $($sites.Count) site(s).", "$(Get-IsoNow) Session folder created: $session")

# Existing log files are tailed from their current end; files that appear later are read from the start.
$initialFiles = New-Object System.Collections.Generic.List[object]
foreach ($site in $sites) {
    foreach ($file in @(Get-W3CLogFiles $site.LogDirectory)) {
        $initialFiles.Add([ordered]@{ Path = $file.FullName; Offset = $file.Length })
    }
}
Add-TextLines $trace @("$(Get-IsoNow) Existing W3C log files to tail from their end: $($initialFiles.Count)")

$siteLines = foreach ($site in $sites) {
    "  - $($site.Name) (ID $($site.Id)): logging enabled $($site.LogEnabled), format $($site.LogFormat), target $($site.LogTargetW3C)"
    "      Log folder: $($site.LogDirectory)"
    "      Logged fields: $($site.LogExtFileFlags)"
}
Write-AtomicLines (Join-Path $session 'CONFIGURATION.txt') (@(
        "$(Get-ProductBanner) - SESSION CONFIGURATION",
        '==================================================',
        "Session: $session",
        "Computer: $([Environment]::MachineName)",
        "Monitoring started: $startedIso",
        "Planned duration: $DurationHours hour(s)",
        "Planned end: $($started.AddHours($DurationHours).ToString('o', [Globalization.CultureInfo]::InvariantCulture))",
        "Engine build: $($context.Settings.EngineBuild)",
        'Sampling: every 3 seconds (W3C log tail, host counters, live tables)',
        "Storage ceiling: $(Get-StorageCeilingBytes) bytes (1,000 MB) across Sessions, Packages, Current and the engine",
        "IIS configuration: $(Get-IISConfigPath)",
        'Selected IIS sites:') + $siteLines + @(
        'Access: read-only. IIS configuration, logs, sites and application pools are never changed.'))

$run = [ordered]@{
    SessionDirectory  = $session
    SelectedSites     = @($sites | ForEach-Object { $_.Name })
    DurationHours     = $DurationHours
    MonitoringStarted = $startedIso
    InitialFiles      = $initialFiles.ToArray()
}
Write-AtomicJson $context.RunFile $run
Write-AtomicLines (Join-Path $context.Current 'LATEST_SESSION.txt') @($session)
# The previous session's live snapshot stays in its own folder; Current shows the new session from its first publish.
Remove-Item -LiteralPath (Join-Path $context.Current 'LIVE_METRICS.json') -Force -ErrorAction SilentlyContinue
Write-TaskStatus $context 'STARTING' 'MONITORING START REQUESTED' $session
Remove-Item -LiteralPath $context.StopFile -Force -ErrorAction SilentlyContinue

Start-ScheduledTask -TaskName (Get-WorkerTaskName)
# The worker may already have published its first snapshot (and with a zero duration even finished) before Running is seen.
$metrics = Join-Path $session 'LIVE_METRICS.json'
$state = Wait-WorkerTaskState { param($s) $s -eq 'Running' -or (Test-Path -LiteralPath $metrics) } 30
if ($state -ne 'Running' -and -not (Test-Path -LiteralPath $metrics)) {
    Write-TaskStatus $context 'START FAILED' "The scheduled task did not start (state $state)." $session
    Add-TextLines $trace @("$(Get-IsoNow) The scheduled task did not start (state $state).")
    throw "The monitoring task did not start (state $state)."
}
Add-TextLines $trace @("$(Get-IsoNow) Scheduled task started.")

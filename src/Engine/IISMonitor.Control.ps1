# AI Creations Now IIS Monitor 3 - control helper (Control\IISMonitor.Control.ps1).
# Self-contained: it never imports Engine files, because it also runs when Engine is absent.
# It only reads IIS configuration; it never writes anything to IIS.
# Operations: TaskState, RemoveExactTask, SiteProfiles, SiteNames, Diagnostics.
param([string]$Operation)

$ErrorActionPreference = 'Stop'
$TaskName = 'AI Creations Now IIS Monitor 3.0 Worker'
$NetworkSessionName = 'AI Creations Now IIS Monitor 3.0 Network'
$DefaultLogFields = 'Date, Time, ClientIP, UserName, ServerIP, Method, UriStem, UriQuery, HttpStatus, Win32Status, TimeTaken, ServerPort, UserAgent, HttpSubStatus'

try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch { }

function Out-Line([string]$Text) { [Console]::Out.WriteLine($Text) }

# The exact task, $null when it does not exist; any other failure throws.
function Get-ExactTask {
    Import-Module ScheduledTasks -ErrorAction Stop
    $taskErrors = $null
    $found = @(Get-ScheduledTask -TaskName $TaskName -ErrorAction SilentlyContinue -ErrorVariable taskErrors |
        Where-Object { $_.TaskName -eq $TaskName })
    if ($found.Count -gt 0) { return $found[0] }
    foreach ($e in @($taskErrors)) {
        if ($e.CategoryInfo.Category -ne 'ObjectNotFound') { throw $e }
    }
    return $null
}

# Ends the worker's kernel network trace session, which outlives a worker that was ended.
# Without a session logman only refuses, which is ignored.
function Stop-NetworkTrace {
    $ErrorActionPreference = 'Continue'
    $logman = [IO.Path]::Combine([string]$env:WINDIR, 'System32', 'logman.exe')
    if (Test-Path -LiteralPath $logman -PathType Leaf) {
        try { & $logman stop $NetworkSessionName -ets 2>&1 | Out-Null } catch { }
    }
}

function Convert-IisPath([string]$Path) {
    $value = [Environment]::ExpandEnvironmentVariables($Path)
    if ([IO.Path]::DirectorySeparatorChar -eq '/') { $value = $value.Replace('\', '/') }
    $value
}

function Get-IisConfigPath {
    $windows = $env:WINDIR
    if (-not $windows) { $windows = $env:SystemRoot }
    $system = 'System32'
    # A 32-bit PowerShell on 64-bit Windows would be redirected to SysWOW64, which has no IIS configuration.
    if ([IO.Path]::DirectorySeparatorChar -eq '\' -and [Environment]::Is64BitOperatingSystem -and -not [Environment]::Is64BitProcess) {
        $system = 'Sysnative'
    }
    [IO.Path]::Combine($windows, $system, 'inetsrv', 'config', 'applicationHost.config')
}

function Read-IisConfig {
    $path = Get-IisConfigPath
    if (-not (Test-Path -LiteralPath $path -PathType Leaf)) {
        throw "IIS is not installed or its configuration was not found: $path"
    }
    $stream = New-Object System.IO.FileStream($path, [IO.FileMode]::Open, [IO.FileAccess]::Read, [IO.FileShare]'ReadWrite, Delete')
    try {
        $doc = New-Object System.Xml.XmlDocument
        $doc.XmlResolver = $null
        $doc.Load($stream)
    }
    finally { $stream.Dispose() }
    $doc
}

function Get-Attr($Node, [string]$Name) {
    if ($null -eq $Node) { return $null }
    $attribute = $Node.Attributes.GetNamedItem($Name)
    if ($null -eq $attribute) { return $null }
    $attribute.Value
}

# Site value, else siteDefaults value, else the IIS default.
function Get-Merged($SiteLog, $DefaultLog, [string]$Name, [string]$Fallback) {
    $value = Get-Attr $SiteLog $Name
    if ($null -eq $value) { $value = Get-Attr $DefaultLog $Name }
    if ($null -eq $value) { $value = $Fallback }
    $value.Trim()
}

function Get-Sites {
    $doc = Read-IisConfig
    $defaults = $doc.SelectSingleNode('/configuration/system.applicationHost/sites/siteDefaults/logFile')
    $feature = 'Disabled'
    foreach ($module in $doc.SelectNodes('/configuration/system.webServer/globalModules/add')) {
        if ((Get-Attr $module 'name') -eq 'HttpLoggingModule') { $feature = 'Enabled' }
    }
    foreach ($site in $doc.SelectNodes('/configuration/system.applicationHost/sites/site')) {
        $name = [string](Get-Attr $site 'name')
        $name = $name.Trim()
        if ($name.Length -eq 0) { continue }
        $log = $site.SelectSingleNode('logFile')
        $fields = @((Get-Merged $log $defaults 'logExtFileFlags' $DefaultLogFields).Split(',') |
            ForEach-Object { $_.Trim() } | Where-Object { $_.Length -gt 0 })
        [pscustomobject]@{
            SiteName                = $name
            LogEnabled              = ((Get-Merged $log $defaults 'enabled' 'true') -eq 'true')
            LogFormat               = (Get-Merged $log $defaults 'logFormat' 'W3C')
            LogTargetW3C            = (Get-Merged $log $defaults 'logTargetW3C' 'File')
            LogExtFileFlags         = ($fields -join ', ')
            HttpLoggingFeatureState = $feature
            Id                      = [string](Get-Attr $site 'id')
            Directory               = (Get-Merged $log $defaults 'directory' '%SystemDrive%\inetpub\logs\LogFiles')
        }
    }
}

function Get-SiteProfiles {
    $list = @(Get-Sites | Select-Object SiteName, LogEnabled, LogFormat, LogTargetW3C, LogExtFileFlags, HttpLoggingFeatureState)
    ConvertTo-Json -InputObject @($list) -Compress
}

function Get-Diagnostics {
    $lines = New-Object System.Collections.ArrayList
    [void]$lines.Add('IIS MONITOR CONTROL DIAGNOSTICS (READ-ONLY)')
    [void]$lines.Add('Collected: ' + (Get-Date).ToString('o'))
    [void]$lines.Add('Computer: ' + [Environment]::MachineName)
    try {
        if (Test-Path -LiteralPath '/proc/uptime') {
            $seconds = [double]::Parse(([IO.File]::ReadAllText('/proc/uptime').Split(' ')[0]), [Globalization.CultureInfo]::InvariantCulture)
            $uptime = [TimeSpan]::FromSeconds([Math]::Floor($seconds))
            $boot = (Get-Date).Add(-$uptime)
        }
        else {
            $boot = (Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop).LastBootUpTime
            $uptime = (Get-Date) - $boot
        }
        [void]$lines.Add('Last system start: ' + $boot.ToString('o'))
        [void]$lines.Add('Uptime: ' + $uptime.ToString('d\.hh\:mm\:ss') + ' (d.hh:mm:ss)')
    }
    catch { [void]$lines.Add('Last system start: unavailable (' + $_.Exception.Message + ')') }

    if (Get-Command -Name Get-WinEvent -ErrorAction SilentlyContinue) {
        try {
            $events = @(Get-WinEvent -FilterHashtable @{ LogName = 'System'; Id = 41, 1074, 6005, 6006, 6008 } -MaxEvents 8 -ErrorAction Stop)
            [void]$lines.Add('Recent start/shutdown events (System log):')
            foreach ($e in $events) {
                $message = ([string]$e.Message).Split("`n")[0].Trim()
                [void]$lines.Add('  ' + $e.TimeCreated.ToString('o') + '  Event ' + $e.Id + '  ' + $message)
            }
        }
        catch { [void]$lines.Add('Recent start/shutdown events: unavailable (' + $_.Exception.Message + ')') }
    }

    try {
        $task = Get-ExactTask
        if ($null -eq $task) { [void]$lines.Add("Scheduled task '$TaskName': not registered") }
        else { [void]$lines.Add("Scheduled task '$TaskName': state " + [string]$task.State) }
    }
    catch { [void]$lines.Add("Scheduled task '$TaskName': state unavailable (" + $_.Exception.Message + ')') }

    if (Get-Command -Name Get-Service -ErrorAction SilentlyContinue) {
        foreach ($serviceName in @('WAS', 'W3SVC')) {
            $service = Get-Service -Name $serviceName -ErrorAction SilentlyContinue
            if ($null -eq $service) { [void]$lines.Add("Service ${serviceName}: not installed") }
            else { [void]$lines.Add("Service ${serviceName}: " + [string]$service.Status) }
        }
    }

    try {
        $configPath = Get-IisConfigPath
        [void]$lines.Add('IIS configuration: ' + $configPath)
        if (Test-Path -LiteralPath $configPath -PathType Leaf) {
            [void]$lines.Add('IIS configuration last written: ' + (Get-Item -LiteralPath $configPath).LastWriteTime.ToString('o'))
        }
        $sites = @(Get-Sites)
        [void]$lines.Add('IIS sites: ' + $sites.Count)
        foreach ($site in $sites) {
            [void]$lines.Add("Site '" + $site.SiteName + "' (id " + $site.Id + '): logging enabled ' + $site.LogEnabled +
                ', format ' + $site.LogFormat + ', target ' + $site.LogTargetW3C + ', HTTP logging feature ' + $site.HttpLoggingFeatureState)
            $logFolder = [IO.Path]::Combine((Convert-IisPath $site.Directory), 'W3SVC' + $site.Id)
            $latest = $null
            if (Test-Path -LiteralPath $logFolder -PathType Container) {
                $latest = Get-ChildItem -LiteralPath $logFolder -Filter '*.log' -File | Sort-Object LastWriteTime -Descending | Select-Object -First 1
            }
            if ($null -eq $latest) { [void]$lines.Add('  Latest W3C log: none found in ' + $logFolder) }
            else { [void]$lines.Add('  Latest W3C log: ' + $latest.FullName + ' (last written ' + $latest.LastWriteTime.ToString('o') + ')') }
        }
    }
    catch { [void]$lines.Add('IIS configuration: unavailable (' + $_.Exception.Message + ')') }
    $lines -join [Environment]::NewLine
}

try {
    switch ($Operation) {
        'TaskState' {
            $task = Get-ExactTask
            if ($null -eq $task) { Out-Line 'MISSING' } else { Out-Line ([string]$task.State) }
        }
        'RemoveExactTask' {
            if ($null -ne (Get-ExactTask)) {
                try { Stop-ScheduledTask -TaskName $TaskName -ErrorAction Stop } catch { }
                try { Unregister-ScheduledTask -TaskName $TaskName -Confirm:$false -ErrorAction Stop } catch { }
                if ($null -ne (Get-ExactTask)) { throw "The scheduled task '$TaskName' could not be removed." }
            }
            Stop-NetworkTrace
        }
        'SiteProfiles' { Out-Line (Get-SiteProfiles) }
        'SiteNames' { foreach ($site in @(Get-Sites)) { Out-Line $site.SiteName } }
        'Diagnostics' { Out-Line (Get-Diagnostics) }
        default {
            [Console]::Error.WriteLine("Unknown operation '$Operation'. Valid operations: TaskState, RemoveExactTask, SiteProfiles, SiteNames, Diagnostics.")
            exit 1
        }
    }
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}

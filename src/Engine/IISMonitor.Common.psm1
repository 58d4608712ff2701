# AI Creations Now IIS Monitor 3 - functions shared by the engine scripts (Engine\IISMonitor.Common.psm1).
# Runs on Windows PowerShell 5.1 and PowerShell 7. Everything here only reads IIS; it never writes IIS
# configuration, logs, sites or application pools.

$script:TaskName = 'AI Creations Now IIS Monitor 3.0 Worker'
$script:Banner = 'AI CREATIONS NOW IIS MONITOR 3.0.20'
$script:StorageCeilingBytes = [long]1048576000
$script:Utf8 = New-Object System.Text.UTF8Encoding($false)
$script:Invariant = [Globalization.CultureInfo]::InvariantCulture
$script:DefaultLogFields = 'Date, Time, ClientIP, UserName, ServerIP, Method, UriStem, UriQuery, HttpStatus, Win32Status, TimeTaken, ServerPort, UserAgent, HttpSubStatus'
$script:ActiveStatePattern = 'RUNNING|FINALIZING|STOP REQUESTED'
$script:NetworkSessionName = 'AI Creations Now IIS Monitor 3.0 Network'
# Windows PowerShell 5.1 serializes a wrapped array as {"value":[...],"Count":n} because of the Count
# alias in its System.Array type data; without it arrays become plain JSON arrays.
Remove-TypeData -TypeName System.Array -ErrorAction SilentlyContinue

function Get-WorkerTaskName { $script:TaskName }
function Get-NetworkSessionName { $script:NetworkSessionName }
function Get-ProductBanner { $script:Banner }
function Get-StorageCeilingBytes { $script:StorageCeilingBytes }

# True for the State words the GUI treats as an active session.
function Test-ActiveState([string]$State) { $State -match $script:ActiveStatePattern }

# Current local time as an ISO-8601 string with offset, the only timestamp form the engine writes.
function Get-IsoNow { [DateTime]::Now.ToString('o', $script:Invariant) }

function Format-IsoTime($Value) {
    if ($null -eq $Value) { return $null }
    ([DateTime]$Value).ToString('o', $script:Invariant)
}

function Join-PathParts([string[]]$Parts) { [IO.Path]::Combine($Parts) }

# Expands %VARIABLES% in an IIS path and, outside Windows, turns its backslashes into slashes.
function ConvertTo-LocalPath([string]$Path) {
    $value = [Environment]::ExpandEnvironmentVariables($Path)
    if ([IO.Path]::DirectorySeparatorChar -eq '/') { $value = $value.Replace('\', '/') }
    $value
}

function Read-JsonFile([string]$Path) {
    [IO.File]::ReadAllText($Path, $script:Utf8) | ConvertFrom-Json
}

# Writes the whole text to a temporary file beside the target and then swaps it in, so a reader
# sees either the previous or the new content. Retries briefly while a reader blocks the swap.
function Write-AtomicText([string]$Path, [string]$Text) {
    $temp = $Path + '.' + [Guid]::NewGuid().ToString('N') + '.tmp'
    [IO.File]::WriteAllText($temp, $Text, $script:Utf8)
    for ($attempt = 1; ; $attempt++) {
        try {
            if ([IO.File]::Exists($Path)) { [IO.File]::Replace($temp, $Path, [NullString]::Value) } else { [IO.File]::Move($temp, $Path) }
            return
        }
        catch {
            if ($attempt -ge 10) {
                [IO.File]::Delete($temp)
                throw
            }
            Start-Sleep -Milliseconds 100
        }
    }
}

function Write-AtomicJson([string]$Path, $Value) {
    Write-AtomicText $Path (ConvertTo-Json -InputObject $Value -Depth 8 -Compress)
}

function Write-AtomicLines([string]$Path, [string[]]$Lines) {
    Write-AtomicText $Path (($Lines -join [Environment]::NewLine) + [Environment]::NewLine)
}

function Add-TextLines([string]$Path, [string[]]$Lines) {
    [IO.File]::AppendAllText($Path, (($Lines -join [Environment]::NewLine) + [Environment]::NewLine), $script:Utf8)
}

# One CSV line with every field quoted. PowerShell converts numbers with the invariant culture;
# DateTime values become ISO strings. Line breaks become spaces because the readers split records
# on line feeds.
function ConvertTo-CsvLine([object[]]$Values) {
    $cells = foreach ($value in $Values) {
        if ($value -is [DateTime]) { $value = $value.ToString('o', $script:Invariant) }
        '"' + ([string]$value).Replace('"', '""') + '"'
    }
    ($cells -join ',') -replace '[\r\n]+', ' '
}

# Rewrites a whole CSV file atomically from a header and a list of value arrays.
function Write-CsvFile([string]$Path, [string[]]$Header, $Rows) {
    $builder = New-Object System.Text.StringBuilder
    [void]$builder.Append((ConvertTo-CsvLine $Header)).Append([Environment]::NewLine)
    foreach ($row in $Rows) { [void]$builder.Append((ConvertTo-CsvLine $row)).Append([Environment]::NewLine) }
    Write-AtomicText $Path $builder.ToString()
}

# Paths and settings of the installed engine. The module lives in the Engine folder itself.
function Get-EngineContext {
    $engine = $PSScriptRoot
    $config = Join-Path $engine 'Config'
    $settings = Read-JsonFile (Join-Path $config 'settings.json')
    $resultRoot = [string]$settings.ResultRoot
    [pscustomobject]@{
        EngineRoot    = $engine
        ConfigDir     = $config
        RunFile       = Join-Path $config 'run.json'
        StopFile      = Join-Path $config 'stop.request'
        WorkerPidFile = Join-Path $config 'worker.pid'
        ResultRoot    = $resultRoot
        Current       = Join-Path $resultRoot 'Current'
        Sessions      = Join-Path $resultRoot 'Sessions'
        Packages      = Join-Path $resultRoot 'Packages'
        Settings      = $settings
    }
}

# The exact worker task or $null when it is not registered.
function Get-WorkerTask {
    Get-ScheduledTask -TaskName $script:TaskName -ErrorAction SilentlyContinue |
        Where-Object { $_.TaskName -eq $script:TaskName } | Select-Object -First 1
}

function Get-WorkerTaskState {
    $task = Get-WorkerTask
    if ($null -eq $task) { return 'MISSING' }
    [string]$task.State
}

# Waits until the task state satisfies the condition or the time runs out; returns the last state.
function Wait-WorkerTaskState([scriptblock]$Until, [double]$Seconds) {
    $deadline = [DateTime]::UtcNow.AddSeconds($Seconds)
    while ($true) {
        $state = Get-WorkerTaskState
        if ((& $Until $state) -or [DateTime]::UtcNow -ge $deadline) { return $state }
        Start-Sleep -Milliseconds 250
    }
}

# Current\TASK_STATUS.txt in the layout the GUI itself writes.
function Write-TaskStatus($Context, [string]$State, [string]$Reason, [string]$Session) {
    Write-AtomicLines (Join-Path $Context.Current 'TASK_STATUS.txt') @(
        "$script:Banner - RUNTIME STATUS",
        '=================================================',
        "State: $State",
        "Updated: $(Get-IsoNow)",
        "Reason: $Reason",
        "Session: $Session",
        'Existing result sessions: PRESERVED',
        'IIS configuration writes: NONE')
}

function Get-IISConfigPath {
    $windows = $env:WINDIR
    if (-not $windows) { $windows = $env:SystemRoot }
    $system = 'System32'
    # A 32-bit PowerShell on 64-bit Windows would be redirected to SysWOW64, which has no IIS configuration.
    if ([IO.Path]::DirectorySeparatorChar -eq '\' -and [Environment]::Is64BitOperatingSystem -and -not [Environment]::Is64BitProcess) {
        $system = 'Sysnative'
    }
    Join-PathParts @($windows, $system, 'inetsrv', 'config', 'applicationHost.config')
}

function Open-SharedRead([string]$Path) {
    New-Object System.IO.FileStream($Path, [IO.FileMode]::Open, [IO.FileAccess]::Read, [IO.FileShare]'ReadWrite, Delete')
}

# SHA-256 of applicationHost.config as hexadecimal text.
function Get-IISConfigHash {
    $stream = Open-SharedRead (Get-IISConfigPath)
    $sha = [Security.Cryptography.SHA256]::Create()
    try { [BitConverter]::ToString($sha.ComputeHash($stream)).Replace('-', '') }
    finally { $sha.Dispose(); $stream.Dispose() }
}

function Get-XmlAttribute($Node, [string]$Name) {
    if ($null -eq $Node) { return $null }
    $attribute = $Node.Attributes.GetNamedItem($Name)
    if ($null -eq $attribute) { return $null }
    $attribute.Value
}

# A logFile attribute of the site, else of siteDefaults, else the IIS default.
function Get-MergedLogValue($SiteLog, $DefaultLog, [string]$Name, [string]$Fallback) {
    $value = Get-XmlAttribute $SiteLog $Name
    if ($null -eq $value) { $value = Get-XmlAttribute $DefaultLog $Name }
    if ($null -eq $value) { $value = $Fallback }
    $value.Trim()
}

# Names of the logged custom fields: siteDefaults entries, then the site's (a <clear/> drops the defaults).
function Get-CustomLogFields($SiteLog, $DefaultLog) {
    $names = New-Object System.Collections.Generic.List[string]
    foreach ($log in @($DefaultLog, $SiteLog)) {
        if ($null -eq $log) { continue }
        foreach ($node in $log.SelectNodes('customFields/*')) {
            if ($node.Name -eq 'clear') { $names.Clear() }
            elseif ($node.Name -eq 'add') { $names.Add([string](Get-XmlAttribute $node 'logFieldName')) }
        }
    }
    , $names.ToArray()
}

# Every site in applicationHost.config with its id, logging settings (site values merged over
# siteDefaults), W3C log folder and virtual-to-physical mappings.
function Get-IISSiteDefinitions {
    $stream = Open-SharedRead (Get-IISConfigPath)
    try {
        $doc = New-Object System.Xml.XmlDocument
        $doc.XmlResolver = $null
        $doc.Load($stream)
    }
    finally { $stream.Dispose() }
    $defaults = $doc.SelectSingleNode('/configuration/system.applicationHost/sites/siteDefaults/logFile')
    $feature = 'Disabled'
    foreach ($module in $doc.SelectNodes('/configuration/system.webServer/globalModules/add')) {
        if ((Get-XmlAttribute $module 'name') -eq 'HttpLoggingModule') { $feature = 'Enabled' }
    }
    foreach ($site in $doc.SelectNodes('/configuration/system.applicationHost/sites/site')) {
        $name = ([string](Get-XmlAttribute $site 'name')).Trim()
        if ($name.Length -eq 0) { continue }
        $id = [string](Get-XmlAttribute $site 'id')
        $log = $site.SelectSingleNode('logFile')
        $flags = @((Get-MergedLogValue $log $defaults 'logExtFileFlags' $script:DefaultLogFields).Split(',') |
            ForEach-Object { $_.Trim() } | Where-Object { $_.Length -gt 0 })
        $directory = Get-MergedLogValue $log $defaults 'directory' '%SystemDrive%\inetpub\logs\LogFiles'
        $virtual = New-Object System.Collections.Generic.List[string]
        $physical = New-Object System.Collections.Generic.List[string]
        foreach ($application in $site.SelectNodes('application')) {
            $appPath = [string](Get-XmlAttribute $application 'path')
            foreach ($directoryNode in $application.SelectNodes('virtualDirectory')) {
                $dirPath = [string](Get-XmlAttribute $directoryNode 'path')
                if ($appPath -eq '/' -or $appPath -eq '') { $full = $dirPath }
                elseif ($dirPath -eq '/' -or $dirPath -eq '') { $full = $appPath }
                else { $full = $appPath.TrimEnd('/') + $dirPath }
                $virtual.Add($full)
                $physical.Add((ConvertTo-LocalPath ([string](Get-XmlAttribute $directoryNode 'physicalPath'))))
            }
        }
        $bindings = @($site.SelectNodes('bindings/binding') | ForEach-Object {
                (Get-XmlAttribute $_ 'protocol') + ' ' + (Get-XmlAttribute $_ 'bindingInformation') })
        [pscustomobject]@{
            Id                      = $id
            Name                    = $name
            LogEnabled              = ((Get-MergedLogValue $log $defaults 'enabled' 'true') -eq 'true')
            LogFormat               = (Get-MergedLogValue $log $defaults 'logFormat' 'W3C')
            LogTargetW3C            = (Get-MergedLogValue $log $defaults 'logTargetW3C' 'File')
            LogExtFileFlags         = ($flags -join ', ')
            LogFields               = $flags
            CustomLogFields         = (Get-CustomLogFields $log $defaults)
            HttpLoggingFeatureState = $feature
            LogDirectory            = Join-PathParts @((ConvertTo-LocalPath $directory), ('W3SVC' + $id))
            Bindings                = ($bindings -join '; ')
            VirtualPaths            = $virtual.ToArray()
            PhysicalPaths           = $physical.ToArray()
        }
    }
}

# The current W3C log files of a site folder (none while IIS has not created the folder yet).
function Get-W3CLogFiles([string]$Directory) {
    if (-not [IO.Directory]::Exists($Directory)) { return }
    (New-Object System.IO.DirectoryInfo($Directory)).GetFiles('u_ex*.log')
}

# Marks the session of the last start as ended when its published State still claims activity:
# used when the worker crashed or had to be ended before it could finalize. A session that already
# has a final State is left untouched.
function Set-InterruptedSessionState($Context, [string]$State, [string]$Verdict, [string]$Detail) {
    if (-not (Test-Path -LiteralPath $Context.RunFile)) { return $false }
    $session = [string](Read-JsonFile $Context.RunFile).SessionDirectory
    if (-not (Test-Path -LiteralPath $session)) { return $false }
    $metricsPath = Join-Path $session 'LIVE_METRICS.json'
    $metrics = [ordered]@{}
    if (Test-Path -LiteralPath $metricsPath) {
        $published = Read-JsonFile $metricsPath
        if (-not (Test-ActiveState ([string]$published.State))) { return $false }
        # PowerShell 7 reads ISO strings back as DateTime values; they are written as ISO strings again.
        foreach ($property in $published.PSObject.Properties) {
            $value = $property.Value
            if ($value -is [DateTime]) { $value = Format-IsoTime $value }
            $metrics[$property.Name] = $value
        }
    }
    $metrics['State'] = $State
    $metrics['Verdict'] = $Verdict
    $metrics['LastUpdate'] = Get-IsoNow
    $metrics['SessionDirectory'] = $session
    $metrics['StorageCeilingBytes'] = $script:StorageCeilingBytes
    Write-AtomicJson $metricsPath $metrics
    Write-AtomicJson (Join-Path $Context.Current 'LIVE_METRICS.json') $metrics
    Add-TextLines (Join-Path $session 'ERRORS_COMPACT.txt') @("$(Get-IsoNow) | WORKER | $State | $Detail")
    Write-TaskStatus $Context $State $Verdict $session
    $true
}

# Runs a program of %WINDIR%\System32 (logman.exe, tracerpt.exe) and returns its exit code and
# output as one line. What the program prints on stderr does not stop the calling script.
function Invoke-SystemTool([string]$Name, [string[]]$Arguments) {
    $ErrorActionPreference = 'Continue'
    $windows = $env:WINDIR
    if (-not $windows) { $windows = $env:SystemRoot }
    try {
        $text = @(& (Join-PathParts @($windows, 'System32', $Name)) @Arguments 2>&1 | ForEach-Object { [string]$_ }) -join ' '
        [pscustomobject]@{ ExitCode = $LASTEXITCODE; Output = $text.Trim() }
    }
    catch { [pscustomobject]@{ ExitCode = -1; Output = $_.Exception.Message } }
}

# Ends the engine's kernel network trace session. The session outlives the process that started
# it, so the end of a run and every removal step end it; without a session logman only refuses.
function Stop-NetworkCapture { Invoke-SystemTool 'logman.exe' @('stop', $script:NetworkSessionName, '-ets') }

# An address range as its address bytes and prefix length.
function ConvertTo-AddressRange([string]$Cidr) {
    $address, $length = $Cidr.Split('/')
    , @([Net.IPAddress]::Parse($address).GetAddressBytes(), [int]$length)
}

function Test-AddressInRange([byte[]]$Bytes, $Range) {
    $network = $Range[0]
    if ($Bytes.Length -ne $network.Length) { return $false }
    $bits = $Range[1]
    for ($i = 0; $bits -gt 0; $i++) {
        $mask = 255
        if ($bits -lt 8) { $mask = (0xFF00 -shr $bits) -band 0xFF }
        if (($Bytes[$i] -band $mask) -ne ($network[$i] -band $mask)) { return $false }
        $bits -= 8
    }
    $true
}

# Loopback, link-local, multicast, broadcast and unspecified addresses; private ranges.
$script:LocalRanges = @('127.0.0.0/8', '169.254.0.0/16', '224.0.0.0/4', '255.255.255.255/32', '0.0.0.0/32', '::1/128', '::/128',
    'fe80::/10', 'ff00::/8') | ForEach-Object { ConvertTo-AddressRange $_ }
$script:PrivateRanges = @('10.0.0.0/8', '172.16.0.0/12', '192.168.0.0/16', '100.64.0.0/10', 'fc00::/7') | ForEach-Object { ConvertTo-AddressRange $_ }

# IPv4 traffic on a dual-stack socket is reported with IPv4-mapped IPv6 addresses.
function Get-PlainAddress([Net.IPAddress]$Address) {
    if ($Address.IsIPv4MappedToIPv6) { return $Address.MapToIPv4() }
    $Address
}

# The server addresses the scopes are measured from, given entries with Address and PrefixLength:
# the selected server IPs with their connected subnets, and the broadcast address of each IPv4 subnet.
function New-ServerTopology([string]$Interface, $Addresses) {
    $selected = @(foreach ($entry in $Addresses) { , @((Get-PlainAddress $entry.Address).GetAddressBytes(), [int]$entry.PrefixLength) })
    $broadcasts = @(foreach ($range in $selected) {
            if ($range[0].Length -ne 4) { continue }
            $bytes = [byte[]]$range[0].Clone()
            for ($i = 0; $i -lt 4; $i++) { $bytes[$i] = $bytes[$i] -bor (255 -shr [Math]::Min(8, [Math]::Max(0, $range[1] - 8 * $i))) }
            , @($bytes, 32)
        })
    $detail = 'Selected server IP not determined'
    if ($selected.Count -gt 0) { $detail = 'Selected server IP ' + (@($Addresses | ForEach-Object { "$($_.Address)/$($_.PrefixLength)" }) -join ', ') + " on $Interface" }
    [pscustomobject]@{ Selected = $selected; Broadcasts = $broadcasts; Detail = $detail }
}

# The addresses of the up, non-loopback interface that holds the default gateway.
function Get-ServerTopology {
    foreach ($nic in [Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces()) {
        if ($nic.OperationalStatus -ne 'Up' -or $nic.NetworkInterfaceType -eq 'Loopback') { continue }
        $properties = $nic.GetIPProperties()
        $gateways = @($properties.GatewayAddresses | Where-Object { -not $_.Address.Equals([Net.IPAddress]::Any) -and -not $_.Address.Equals([Net.IPAddress]::IPv6Any) })
        if ($gateways.Count -gt 0) { return New-ServerTopology $nic.Name @($properties.UnicastAddresses) }
    }
    throw 'No network interface that is up holds a default gateway.'
}

# The scope of the traffic between a local and a remote address of this server: the first rule that holds.
function Get-NetworkScope([Net.IPAddress]$Local, [Net.IPAddress]$Remote, $Topology) {
    $localBytes = (Get-PlainAddress $Local).GetAddressBytes()
    $remoteBytes = (Get-PlainAddress $Remote).GetAddressBytes()
    foreach ($range in $script:LocalRanges + $Topology.Broadcasts) {
        if ((Test-AddressInRange $localBytes $range) -or (Test-AddressInRange $remoteBytes $range)) { return 'LOCAL_MULTICAST' }
    }
    if (-not @($Topology.Selected | Where-Object { Test-AddressInRange $localBytes @($_[0], ($_[0].Length * 8)) })) { return 'OTHER_SERVER_IP' }
    foreach ($range in $Topology.Selected) { if (Test-AddressInRange $remoteBytes $range) { return 'LAN' } }
    foreach ($range in $script:PrivateRanges) { if (Test-AddressInRange $remoteBytes $range) { return 'PRIVATE_ROUTED_VPN' } }
    'EXTERNAL'
}

Export-ModuleMember -Function Get-WorkerTaskName, Get-NetworkSessionName, Invoke-SystemTool, Stop-NetworkCapture, New-ServerTopology,
    Get-ServerTopology, Get-NetworkScope, Get-ProductBanner, Get-StorageCeilingBytes, Test-ActiveState,
    Get-IsoNow, Format-IsoTime, Join-PathParts, ConvertTo-LocalPath, Read-JsonFile, Write-AtomicText,
    Write-AtomicJson, Write-AtomicLines, Add-TextLines, ConvertTo-CsvLine, Write-CsvFile, Get-EngineContext,
    Get-WorkerTask, Get-WorkerTaskState, Wait-WorkerTaskState, Write-TaskStatus, Get-IISConfigPath,
    Open-SharedRead, Get-IISConfigHash, Get-IISSiteDefinitions, Get-W3CLogFiles, Set-InterruptedSessionState

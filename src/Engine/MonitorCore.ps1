# AI Creations Now IIS Monitor 3 - the monitoring worker (Engine\MonitorCore.ps1), run by TaskRunner.ps1
# inside the scheduled task. Every three seconds it reads the new whole lines of the selected sites'
# W3C logs with the compiled parser in IISMonitor.Runtime.exe, samples the host counters, adds up the
# server's TCP/UDP bytes by endpoint scope from a kernel network trace and publishes the session
# files: LIVE_TABLES.json, then LIVE_METRICS.json (session copy and Current copy), NETWORK_TRAFFIC.json,
# the CSVs and the text reports. It ends when the planned duration has elapsed or Stop-Monitor.ps1 has
# left a stop request, after publishing a final, non-active State. It only reads IIS.

$ErrorActionPreference = 'Stop'
Import-Module (Join-Path $PSScriptRoot 'IISMonitor.Common.psm1') -Force

$CycleSeconds = 3
$ReadBytesPerCycle = 32MB
$ReadSecondsPerCycle = 2
$SampleAboveLinesPerBatch = 5000
$MaxFileKeys = 10000
$MaxClientKeys = 10000
$MaxMethodKeys = 256
$MaxUserAgentKeys = 2000
$AggregateRows = 500
$HistoryRows = 2000
$MaxJsonTextChars = 1024
$MaxErrorEntries = 1000
$MaxActiveRequestRows = 100
$StorageReserveBytes = 64MB
$NetworkTopologyCycles = 20
# Microsoft-Windows-Kernel-Network events read from the trace: id = (receive, UDP). TCP send and
# receive are 10/11 (IPv4) and 26/27 (IPv6), UDP 42/43 and 58/59.
$NetworkEvents = @{ 10 = @($false, $false); 11 = @($true, $false); 26 = @($false, $false); 27 = @($true, $false)
    42 = @($false, $true); 43 = @($true, $true); 58 = @($false, $true); 59 = @($true, $true)
}
$Invariant = [Globalization.CultureInfo]::InvariantCulture

$DetailHeader = @('TimestampLocal', 'TimestampUtc', 'TimestampConfidence', 'SiteName', 'Method', 'UriStem', 'UriQuery',
    'PhysicalFile', 'PhysicalFileState', 'PhysicalFileSizeBytes', 'DataQuality', 'RequestClassification', 'HttpStatus',
    'HttpSubStatus', 'Win32Status', 'SocketClientIP', 'OriginalClientIP', 'ClientIPSource', 'Country', 'CFRay', 'BytesSent',
    'BytesReceived', 'TimeTakenMs', 'RequestMbps', 'BytesSentLogged', 'BytesReceivedLogged', 'TimeTakenLogged', 'HttpVersion',
    'UserAgent', 'Referer', 'FieldQuality', 'IISLogFile')
$PerformanceHeader = @('Timestamp', 'PhysicalNICOutboundMbps', 'PhysicalNICInboundMbps', 'RequestsPerSecond', 'CurrentConnections',
    'SystemCpuPercent', 'DiskLatencyMs', 'AvailableMemoryMB', 'CurrentQueue', 'W3wpPrivateBytes', 'MonitorEngineWorkingSetBytes',
    'CompletedRequests', 'Http4xx', 'Http5xx', 'W3CBacklogBytes')
# Host counters read each cycle; values of all instances of a path are added up.
$CounterPaths = @{
    '\Processor(_Total)\% Processor Time'             = 'Cpu'
    '\Memory\Available MBytes'                        = 'MemoryMB'
    '\PhysicalDisk(_Total)\Avg. Disk sec/Transfer'    = 'DiskSeconds'
    '\Network Interface(*)\Bytes Sent/sec'            = 'NicSent'
    '\Network Interface(*)\Bytes Received/sec'        = 'NicReceived'
    '\Web Service(_Total)\Current Connections'        = 'Connections'
    '\HTTP Service Request Queues(*)\CurrentQueueSize' = 'Queue'
    '\HTTP Service Request Queues(*)\RejectedRequests' = 'Rejected'
    '\Process(w3wp*)\Private Bytes'                   = 'W3wpBytes'
}
# Returned sample paths look like \\computer\set(instance)\counter in lower case; "set\counter" finds the key.
$CounterKeys = @{}
foreach ($path in $CounterPaths.Keys) { $CounterKeys[($path -replace '\([^)]*\)', '').TrimStart('\').ToLowerInvariant()] = $CounterPaths[$path] }
$context = Get-EngineContext
$run = Read-JsonFile $context.RunFile
$session = [string]$run.SessionDirectory
[IO.File]::WriteAllText($context.WorkerPidFile, [string]$PID)
# PowerShell 7 turns ISO strings into DateTime values while reading JSON; Windows PowerShell keeps strings.
if ($run.MonitoringStarted -is [DateTime]) { $startUtc = $run.MonitoringStarted.ToUniversalTime() }
else { $startUtc = [DateTimeOffset]::Parse([string]$run.MonitoringStarted, $Invariant).UtcDateTime }
$startedIso = Format-IsoTime $startUtc.ToLocalTime()
$durationSeconds = [double]$run.DurationHours * 3600
$out = @{}
foreach ($name in @('LIVE_METRICS.json', 'LIVE_TABLES.json', 'RUN_RESULT.json', 'PERFORMANCE_SAMPLES.csv', 'COMPLETED_REQUESTS.csv',
        'WEBSITE_TOTALS.csv', 'FILE_URL_TOTALS.csv', 'CLIENT_TOTALS.csv', 'HTTP_STATUS_TOTALS.csv', 'REQUEST_CLASSIFICATION_TOTALS.csv',
        'HTTP_METHOD_TOTALS.csv', 'USER_AGENT_TOTALS.csv', 'ACTIVE_REQUEST_SNAPSHOTS.csv', 'IIS_SITE_INVENTORY.csv',
        'READ_ONLY_FIELD_CAPABILITIES.csv', 'LIVE_DASHBOARD.txt', 'SUMMARY.txt', 'ERRORS_COMPACT.txt',
        'IIS_CONFIGURATION_INTEGRITY.txt', 'STORAGE_BUDGET.txt', 'INITIALIZATION_TRACE.txt', 'NETWORK_TRAFFIC.json')) {
    $out[$name] = Join-Path $session $name
}

function Write-Trace([string]$Text) { Add-TextLines $out['INITIALIZATION_TRACE.txt'] @("$(Get-IsoNow) $Text") }

function New-KeyMap([string]$ValueType) {
    New-Object "System.Collections.Generic.Dictionary[string,$ValueType]" ([StringComparer]::OrdinalIgnoreCase)
}

# All running totals of the session.
$S = @{
    Sites = New-KeyMap 'object'; Files = New-KeyMap 'object'; Clients = New-KeyMap 'object'
    Statuses = New-KeyMap 'long'; StatusSites = New-KeyMap 'long'; Methods = New-KeyMap 'long'
    UserAgents = New-KeyMap 'long'; Classifications = New-KeyMap 'long'
    Recent = New-Object 'System.Collections.Generic.Queue[object]'
    Tracked = New-KeyMap 'object'
    Accepted = 0L; DataLines = 0L; BytesSent = 0L; BytesReceived = 0L; Http4xx = 0L; Http5xx = 0L; BytesRead = 0L
    ParseErrors = 0L; ReadErrors = 0L; ErrorEntries = 0
    CsvRowsWritten = 0L; CsvRowsSampledOut = 0L; CsvRowsDropped = 0L; CsvBytesWritten = 0L; DetailLimitHit = $false
    Revision = 0L; Changed = $true; Cycle = 0; LastAccepted = 0L; LastCycleUtc = [DateTime]::UtcNow
    TotalsDirty = $true; TotalsSeconds = 0.0; TotalsWrittenUtc = [DateTime]::MinValue
    OtherBytes = 0L; OwnedBytes = 0L; SessionBytes = 0L; DetailAllowance = 0L
    Peak = @{}; Minimum = @{}; QueueSamples = 0L; QueuePositiveSamples = 0L; RejectedBaseline = $null
    ConfigBaseline = ''; ConfigUnchanged = $true; ConfigChangedAt = ''
}
# The network trace: one trace file per cycle, closed and read at the cycle's end. Rows keep the
# scope totals in the order of the scope rules; Scopes caches the scope of each address pair.
$N = @{
    Available = $false; Ended = $false; Stopped = $false; Interrupted = $false; Reason = ''; Folder = Join-Path $context.EngineRoot 'Network'
    Segment = ''; SegmentNumber = 0; SwitchedUtc = [DateTime]::UtcNow; StartedUtc = ''; Events = 0L; EventsLost = 0L; BuffersLost = 0L
    DecodeErrors = 0L; TopologyFailures = 0L; TopologyError = ''; Topology = (New-ServerTopology '' @()); Scopes = @{}; Rows = [ordered]@{}
}
foreach ($scope in @('LOCAL_MULTICAST', 'OTHER_SERVER_IP', 'LAN', 'PRIVATE_ROUTED_VPN', 'EXTERNAL')) {
    $N.Rows[$scope] = @{ Sent = 0L; Received = 0L; UdpSent = 0L; UdpReceived = 0L; CycleSent = 0L; CycleReceived = 0L }
}

function Add-ErrorEntry([string]$Scope, [string]$Text) {
    $S.ErrorEntries++
    if ($S.ErrorEntries -le $MaxErrorEntries) { Add-TextLines $out['ERRORS_COMPACT.txt'] @("$(Get-IsoNow) | $Scope | $Text") }
    elseif ($S.ErrorEntries -eq $MaxErrorEntries + 1) {
        Add-TextLines $out['ERRORS_COMPACT.txt'] @("$(Get-IsoNow) | LIMIT | Further entries are counted in the metrics but not listed here.")
    }
}

function Get-FiniteNumber($Value, [int]$Digits) {
    $number = [double]$Value
    if ([double]::IsNaN($number) -or [double]::IsInfinity($number)) { return $null }
    [Math]::Round($number, $Digits)
}

function Limit-Text([string]$Text) {
    if ($null -eq $Text -or $Text.Length -le $MaxJsonTextChars) { return $Text }
    $Text.Substring(0, $MaxJsonTextChars) + '[TRUNCATED]'
}

# The items with the largest sum of the given properties, largest first.
function Get-TopItems([object[]]$Items, [string[]]$Property, [int]$Count) {
    if ($Items.Length -eq 0) { return , @() }
    $keys = New-Object double[] $Items.Length
    for ($i = 0; $i -lt $Items.Length; $i++) {
        $sum = 0.0
        foreach ($name in $Property) { $sum += $Items[$i].$name }
        $keys[$i] = -$sum
    }
    $sorted = [object[]]$Items.Clone()
    [Array]::Sort($keys, $sorted)
    if ($sorted.Length -gt $Count) { $sorted = $sorted[0..($Count - 1)] }
    , $sorted
}

# Count dictionaries as objects with Key and Requests, largest first.
function Get-TopCounts($Map, [int]$Count) {
    $items = @(foreach ($pair in $Map.GetEnumerator()) { [pscustomobject]@{ Key = $pair.Key; Requests = $pair.Value } })
    Get-TopItems $items @('Requests') $Count
}

# Adds the counts of one batch dictionary; beyond the cap new keys share the overflow key.
function Add-Counts($Map, $Source, [int]$Cap, [string]$OverflowKey) {
    foreach ($pair in $Source.GetEnumerator()) {
        $key = $pair.Key
        if (-not $Map.ContainsKey($key)) {
            if ($Cap -gt 0 -and $Map.Count -ge $Cap) { $key = $OverflowKey }
            if (-not $Map.ContainsKey($key)) { $Map[$key] = 0L }
        }
        $Map[$key] += $pair.Value
    }
}

# Adds one batch result to the session totals. The first delta of a key becomes its running entry;
# later deltas are added into it. Properties are named literally because that is much faster in
# PowerShell than access through a variable name.
function Add-BatchResult($Result, $Entry) {
    $S.DataLines += $Result.DataLinesSeen
    $S.Accepted += $Result.Accepted
    $S.BytesSent += $Result.LoggedBytesSent
    $S.BytesReceived += $Result.LoggedBytesReceived
    $S.Http4xx += $Result.Http4xx
    $S.Http5xx += $Result.Http5xx
    $S.CsvRowsWritten += $Result.CsvRowsWritten
    $S.CsvRowsSampledOut += $Result.CsvRowsSampledOut
    $S.CsvRowsDropped += $Result.CsvRowsDropped
    $S.CsvBytesWritten += $Result.CsvBytesWritten
    $S.DetailAllowance -= $Result.CsvBytesWritten
    if ($Result.CsvLimitHit) { $S.DetailLimitHit = $true }
    if ($Result.CsvWriteError) { Add-ErrorEntry 'DETAIL CSV' ("$($Entry.Path): " + $Result.CsvWriteErrorMessage) }
    $bad = $Result.FieldMismatchLines + $Result.TimestampParseErrors + $Result.LinesWithoutFields
    if ($bad -gt 0) {
        $S.ParseErrors += $bad
        Add-ErrorEntry 'W3C PARSE' ("$($Entry.Site) | $($Entry.Path) | $($Result.FieldMismatchLines) line(s) did not match the #Fields layout, " +
            "$($Result.TimestampParseErrors) unreadable timestamp(s), $($Result.LinesWithoutFields) line(s) before any #Fields directive")
    }
    if ($Result.Accepted -eq 0) { return }
    $S.Changed = $true
    foreach ($delta in $Result.Sites) {
        $site = $null
        if (-not $S.Sites.TryGetValue($delta.SiteName, [ref]$site)) { $S.Sites[$delta.SiteName] = $delta; continue }
        $site.Requests += $delta.Requests; $site.BytesSent += $delta.BytesSent; $site.BytesReceived += $delta.BytesReceived
        $site.Errors4xx += $delta.Errors4xx; $site.Errors5xx += $delta.Errors5xx
        $site.TotalTimeMs += $delta.TotalTimeMs; $site.TimedRequests += $delta.TimedRequests
        if ($delta.MaxTimeMs -gt $site.MaxTimeMs) { $site.MaxTimeMs = $delta.MaxTimeMs }
        if ($delta.LastAccess -gt $site.LastAccess) { $site.LastAccess = $delta.LastAccess }
    }
    foreach ($delta in $Result.Files) {
        $key = $delta.SiteName + '|' + $delta.UriStem
        $file = $null
        if (-not $S.Files.TryGetValue($key, [ref]$file)) {
            if ($S.Files.Count -ge $MaxFileKeys) {
                # Beyond the cap new URLs share one overflow entry, as the parser does within a batch.
                $key = '__OTHER__|__OTHER_UNIQUE_URLS__'
                $delta.SiteName = '__OTHER__'; $delta.UriStem = '__OTHER_UNIQUE_URLS__'; $delta.PhysicalFileSizeBytes = 0
                [void]$S.Files.TryGetValue($key, [ref]$file)
            }
            if ($null -eq $file) { $S.Files[$key] = $delta; continue }
        }
        $file.Requests += $delta.Requests; $file.BytesSent += $delta.BytesSent; $file.BytesReceived += $delta.BytesReceived
        $file.DownloadRequests += $delta.DownloadRequests; $file.DownloadBytesSent += $delta.DownloadBytesSent
        $file.UploadRequests += $delta.UploadRequests; $file.UploadBytesReceived += $delta.UploadBytesReceived
        $file.SubmissionRequests += $delta.SubmissionRequests; $file.MetadataRequests += $delta.MetadataRequests
        $file.ActionRequests += $delta.ActionRequests; $file.CacheValidationRequests += $delta.CacheValidationRequests; $file.Errors += $delta.Errors
        if ($delta.PhysicalFileSizeBytes -gt 0) { $file.PhysicalFileSizeBytes = $delta.PhysicalFileSizeBytes }
        if ($delta.LastAccess -ge $file.LastAccess) {
            $file.LastAccess = $delta.LastAccess; $file.LastStatus = $delta.LastStatus; $file.LastClient = $delta.LastClient; $file.LastMethod = $delta.LastMethod
        }
        if ($null -ne $delta.LastDownloadAccess -and -not ($file.LastDownloadAccess -gt $delta.LastDownloadAccess)) {
            $file.LastDownloadAccess = $delta.LastDownloadAccess; $file.LastDownloadStatus = $delta.LastDownloadStatus
        }
        if ($null -ne $delta.LastUploadAccess -and -not ($file.LastUploadAccess -gt $delta.LastUploadAccess)) {
            $file.LastUploadAccess = $delta.LastUploadAccess; $file.LastUploadStatus = $delta.LastUploadStatus
        }
    }
    foreach ($delta in $Result.Clients) {
        $key = $delta.ClientIP + '|' + $delta.Country
        $client = $null
        if (-not $S.Clients.TryGetValue($key, [ref]$client)) {
            if ($S.Clients.Count -ge $MaxClientKeys) {
                $key = '__OTHER__|__OTHER__'
                $delta.ClientIP = '__OTHER__'; $delta.Country = '__OTHER__'
                [void]$S.Clients.TryGetValue($key, [ref]$client)
            }
            if ($null -eq $client) { $S.Clients[$key] = $delta; continue }
        }
        $client.Requests += $delta.Requests; $client.BytesSent += $delta.BytesSent; $client.BytesReceived += $delta.BytesReceived
        $client.Errors += $delta.Errors
        if ($delta.LastAccess -ge $client.LastAccess) { $client.LastAccess = $delta.LastAccess; $client.LastUri = $delta.LastUri }
    }
    Add-Counts $S.Statuses $Result.Statuses 0 ''
    Add-Counts $S.StatusSites $Result.StatusSites 0 ''
    Add-Counts $S.Methods $Result.Methods $MaxMethodKeys '__OTHER_HTTP_METHODS__'
    Add-Counts $S.UserAgents $Result.UserAgents $MaxUserAgentKeys '__OTHER_USER_AGENTS__'
    Add-Counts $S.Classifications $Result.Classifications 0 ''
    foreach ($request in $Result.RecentRequests) { $S.Recent.Enqueue($request) }
    while ($S.Recent.Count -gt $HistoryRows) { [void]$S.Recent.Dequeue() }
}

# Where tailing of a file that existed at the start begins: the start of the line in progress at
# the recorded length, with the layout of the last complete "#Fields:" directive before it.
function Get-W3CResumePoint([string]$Path, [long]$Offset) {
    $stream = Open-SharedRead $Path
    try {
        $Offset = [Math]::Min($Offset, $stream.Length)
        $text = Read-Latin1 $stream ([Math]::Max(0, $Offset - 64KB)) $Offset
        $aligned = [Math]::Max(0, $Offset - 64KB) + $text.LastIndexOf("`n") + 1
        $end = $aligned
        while ($end -gt 0) {
            $chunkStart = [Math]::Max(0, $end - 1MB)
            $text = Read-Latin1 $stream $chunkStart ([Math]::Min($aligned, $end + 4096))
            # Directives are searched only at line starts before the aligned position; a match at the
            # very start of the chunk is checked again in the next, earlier chunk.
            $i = $text.LastIndexOf('#Fields:', [Math]::Min($text.Length - 1, ($end - $chunkStart) + 6), [StringComparison]::Ordinal)
            while ($i -gt 0 -or ($i -eq 0 -and $chunkStart -eq 0)) {
                if ($i -eq 0 -or $text[$i - 1] -eq "`n") {
                    $lineEnd = $text.IndexOf("`n", $i)
                    if ($lineEnd -gt $i) {
                        return @{ Offset = $aligned; Fields = [string[]]($text.Substring($i + 8, $lineEnd - $i - 8).Trim() -split '\s+') }
                    }
                }
                if ($i -eq 0) { break }
                $i = $text.LastIndexOf('#Fields:', $i + 6, [StringComparison]::Ordinal)
            }
            if ($chunkStart -eq 0) { break }
            $end = $chunkStart + 1
        }
        @{ Offset = $aligned; Fields = [string[]]@() }
    }
    finally { $stream.Dispose() }
}

# Bytes [Start, Stop) of a stream as Latin-1 text, so that character positions equal byte positions.
function Read-Latin1($Stream, [long]$Start, [long]$Stop) {
    $buffer = New-Object byte[] ($Stop - $Start)
    $Stream.Position = $Start
    $read = 0
    while ($read -lt $buffer.Length) { $n = $Stream.Read($buffer, $read, $buffer.Length - $read); if ($n -le 0) { break }; $read += $n }
    [Text.Encoding]::GetEncoding(28591).GetString($buffer, 0, $read)
}

# Follows the log folders of the monitored sites: new files are read from their start, files that
# existed at the monitoring start from the recorded position, and vanished files are dropped.
function Update-TrackedFiles {
    $seen = @{}
    foreach ($site in $sites) {
        foreach ($file in @(Get-W3CLogFiles $site.LogDirectory)) {
            $seen[$file.FullName] = $true
            $entry = $null
            if (-not $S.Tracked.TryGetValue($file.FullName, [ref]$entry)) {
                $entry = @{ Path = $file.FullName; Site = $site.Name; SiteId = $site.Id; Offset = 0L; Fields = [string[]]@(); Length = 0L }
                if ($initialOffsets.ContainsKey($file.FullName)) {
                    $resume = Get-W3CResumePoint $file.FullName $initialOffsets[$file.FullName]
                    $entry.Offset = $resume.Offset
                    $entry.Fields = $resume.Fields
                }
                $S.Tracked[$file.FullName] = $entry
            }
            $entry.Length = $file.Length
        }
    }
    foreach ($path in @($S.Tracked.Keys)) { if (-not $seen.ContainsKey($path)) { [void]$S.Tracked.Remove($path) } }
}

# Reads the whole new lines of one file (at most MaxBytes) and advances its position past them.
function Read-NewLines($Entry, [long]$MaxBytes) {
    $stream = Open-SharedRead $Entry.Path
    try {
        if ($stream.Length -lt $Entry.Offset) { $Entry.Offset = 0L; $Entry.Fields = [string[]]@() }
        $count = [int][Math]::Min($stream.Length - $Entry.Offset, $MaxBytes)
        if ($count -le 0) { return $null }
        $buffer = New-Object byte[] $count
        $stream.Position = $Entry.Offset
        $read = 0
        while ($read -lt $count) { $n = $stream.Read($buffer, $read, $count - $read); if ($n -le 0) { break }; $read += $n }
        if ($read -eq 0) { return $null }
        $last = [Array]::LastIndexOf($buffer, [byte]10, $read - 1)
        if ($last -lt 0) { return $null }
        $Entry.Offset += $last + 1
        $S.BytesRead += $last + 1
        [Text.Encoding]::UTF8.GetString($buffer, 0, $last + 1)
    }
    finally { $stream.Dispose() }
}

# Reads at most ReadBytesPerCycle bytes and starts no new batch after ReadSecondsPerCycle, so a
# cycle stays short under heavy load; the rest waits as backlog for the next cycle.
function Read-Logs {
    $budget = [long]$ReadBytesPerCycle
    $deadline = [DateTime]::UtcNow.AddSeconds($ReadSecondsPerCycle)
    foreach ($entry in @($S.Tracked.Values)) {
        if ($budget -le 0 -or [DateTime]::UtcNow -ge $deadline) { break }
        if ($entry.Length -eq $entry.Offset) { continue }
        $before = $entry.Offset
        try { $text = Read-NewLines $entry $budget }
        catch [IO.FileNotFoundException], [IO.DirectoryNotFoundException] { continue }
        catch {
            $S.ReadErrors++
            Add-ErrorEntry 'W3C READ' "$($entry.Site) | $($entry.Path) | $($_.Exception.Message)"
            continue
        }
        if ($null -eq $text) { continue }
        $budget -= $entry.Offset - $before
        # Above a few thousand lines per batch only a sample of rows goes to the detail CSV; the
        # totals still count every row.
        $lines = $text.Length - $text.Replace("`n", '').Length
        $sampleEvery = [int][Math]::Max(1, [Math]::Ceiling($lines / $SampleAboveLinesPerBatch))
        $result = [CynoVan.IISMonitor.HighThroughputW3C]::ProcessBatch($text, [string[]]$entry.Fields, $entry.Site, $entry.SiteId,
            $entry.Path, $startUtc, $detailWriter, [Math]::Max(0L, $S.DetailAllowance), $false, $sampleEvery, 8192,
            $AggregateRows, $MaxFileKeys, $MaxClientKeys)
        $entry.Fields = $result.Fields
        Add-BatchResult $result $entry
    }
}

function Get-FolderBytes([string]$Path) {
    if (-not [IO.Directory]::Exists($Path)) { return 0L }
    $total = 0L
    foreach ($file in (New-Object System.IO.DirectoryInfo($Path)).EnumerateFiles('*', [IO.SearchOption]::AllDirectories)) { $total += $file.Length }
    $total
}

# Monitor-owned storage counts Sessions, Packages, Current, the engine and package staging files
# against the ceiling. The whole tree is measured every tenth cycle; in between only this session.
function Update-Storage {
    try {
        $S.SessionBytes = Get-FolderBytes $session
        if ($S.Cycle % 10 -eq 0) {
            $all = (Get-FolderBytes $context.Sessions) + (Get-FolderBytes $context.Packages) + (Get-FolderBytes $context.Current) +
            (Get-FolderBytes $context.EngineRoot)
            foreach ($staging in [IO.Directory]::GetFiles($context.ResultRoot, '.PackageLatest-*.tmp')) { $all += (New-Object System.IO.FileInfo($staging)).Length }
            $S.OtherBytes = $all - $S.SessionBytes
        }
    }
    catch { Add-ErrorEntry 'STORAGE' "Storage measurement failed: $($_.Exception.Message)" }
    $S.OwnedBytes = $S.OtherBytes + $S.SessionBytes
    $S.DetailAllowance = (Get-StorageCeilingBytes) - $S.OwnedBytes - $StorageReserveBytes
}

function Read-HostCounters {
    $values = @{}
    if (-not $hasGetCounter) { return $values }
    $sets = $null
    try { $sets = Get-Counter -Counter @($CounterPaths.Keys) -ErrorAction SilentlyContinue }
    catch { return $values }
    foreach ($sample in @($sets | ForEach-Object { $_.CounterSamples })) {
        $key = $CounterKeys[(([string]$sample.Path) -replace '^\\\\[^\\]*\\', '' -replace '\([^)]*\)', '').ToLowerInvariant()]
        $value = Get-FiniteNumber $sample.CookedValue 6
        if ($null -eq $key -or $null -eq $value) { continue }
        if ($values.ContainsKey($key)) { $values[$key] += $value } else { $values[$key] = $value }
    }
    $values
}

function Update-Peak([string]$Name, $Value) {
    if ($null -eq $Value) { return }
    if (-not $S.Peak.ContainsKey($Name) -or $Value -gt $S.Peak[$Name]) { $S.Peak[$Name] = $Value }
    if (-not $S.Minimum.ContainsKey($Name) -or $Value -lt $S.Minimum[$Name]) { $S.Minimum[$Name] = $Value }
}

function Get-QueueSeverity {
    $maximum = 0
    if ($S.Peak.ContainsKey('Queue')) { $maximum = $S.Peak['Queue'] }
    if ($maximum -le 0 -and $S.QueuePositiveSamples -le 0) { return 'None' }
    if ($S.QueueSamples -gt 0 -and ($S.QueuePositiveSamples / $S.QueueSamples) * 100.0 -ge 1.0) { return 'Critical' }
    if ($maximum -le 1 -and $S.QueuePositiveSamples -le 1) { return 'Transient' }
    'Critical'
}

function Get-Verdict($Rejected) {
    $critical = $S.ParseErrors + $S.ReadErrors
    $queue = Get-QueueSeverity
    if ($critical -gt 0) { return "CRITICAL: $critical W3C read/parse error(s); totals may be incomplete. See ERRORS_COMPACT.txt." }
    if ($Rejected -gt 0) { return "CRITICAL: IIS rejected $Rejected request(s) since monitoring began." }
    if ($queue -eq 'Critical') { return 'CRITICAL: Sustained queue pressure.' }
    if ($S.Http5xx -ge 10) { return "CRITICAL: $($S.Http5xx) server 5xx responses on the selected sites." }
    if ($queue -eq 'Transient') { return 'ATTENTION: One transient queued request.' }
    if ($S.Http5xx -gt 0) { return "ATTENTION: $($S.Http5xx) isolated server 5xx response(s) on the selected sites." }
    'HEALTHY'
}

# Sites named in status entries of 5xx responses (every status from 500 up counts as 5xx).
function Get-5xxSites {
    $names = New-Object 'System.Collections.Generic.SortedSet[string]' ([StringComparer]::OrdinalIgnoreCase)
    foreach ($key in $S.StatusSites.Keys) {
        $status, $site = $key.Split('|', 2)
        $code = 0
        if ([int]::TryParse($status, [ref]$code) -and $code -ge 500) { [void]$names.Add($site) }
    }
    @($names) -join ', '
}

# For each status, the comma list of the sites that answered it.
function Get-AffectedSitesByStatus {
    $map = @{}
    foreach ($key in $S.StatusSites.Keys) {
        $status, $site = $key.Split('|', 2)
        if (-not $map.ContainsKey($status)) { $map[$status] = New-Object System.Collections.Generic.List[string] }
        $map[$status].Add($site)
    }
    foreach ($status in @($map.Keys)) { $map[$status] = @($map[$status] | Sort-Object -Unique) -join ', ' }
    $map
}

function Get-AverageTime($Entry) {
    if ($Entry.TimedRequests -le 0) { return $null }
    [Math]::Round($Entry.TotalTimeMs / $Entry.TimedRequests, 1)
}

function Publish-LiveTables([string]$Now) {
    $S.Revision++
    $liveSites = New-Object System.Collections.Generic.List[object]
    foreach ($site in (Get-TopItems @($S.Sites.Values) @('BytesSent') $AggregateRows)) {
        $liveSites.Add([ordered]@{ SiteName = $site.SiteName; Requests = $site.Requests; BytesSent = $site.BytesSent; BytesReceived = $site.BytesReceived
                Errors4xx = $site.Errors4xx; Errors5xx = $site.Errors5xx; AverageTimeMs = (Get-AverageTime $site); LastAccess = (Format-IsoTime $site.LastAccess) })
    }
    # Each content grid (all content, downloads, uploads) gets its own largest entries.
    $files = @($S.Files.Values)
    $chosen = New-Object 'System.Collections.Generic.HashSet[object]'
    foreach ($file in (Get-TopItems $files @('BytesSent', 'BytesReceived') $AggregateRows)) { [void]$chosen.Add($file) }
    foreach ($file in (Get-TopItems @($files.Where({ $_.DownloadRequests -gt 0 })) @('DownloadBytesSent') $AggregateRows)) { [void]$chosen.Add($file) }
    foreach ($file in (Get-TopItems @($files.Where({ $_.UploadRequests -gt 0 })) @('UploadBytesReceived') $AggregateRows)) { [void]$chosen.Add($file) }
    $liveFiles = New-Object System.Collections.Generic.List[object]
    foreach ($file in $chosen) {
        $liveFiles.Add([ordered]@{ SiteName = $file.SiteName; UriStem = (Limit-Text $file.UriStem); PhysicalFileSizeBytes = $file.PhysicalFileSizeBytes
                Requests = $file.Requests; BytesSent = $file.BytesSent; BytesReceived = $file.BytesReceived
                DownloadRequests = $file.DownloadRequests; DownloadBytesSent = $file.DownloadBytesSent
                UploadRequests = $file.UploadRequests; UploadBytesReceived = $file.UploadBytesReceived
                SubmissionRequests = $file.SubmissionRequests; MetadataRequests = $file.MetadataRequests; ActionRequests = $file.ActionRequests
                CacheValidationRequests = $file.CacheValidationRequests; Errors = $file.Errors; LastStatus = $file.LastStatus
                LastClient = (Limit-Text $file.LastClient); LastMethod = $file.LastMethod; LastAccess = (Format-IsoTime $file.LastAccess)
                LastDownloadStatus = $file.LastDownloadStatus; LastDownloadAccess = (Format-IsoTime $file.LastDownloadAccess)
                LastUploadStatus = $file.LastUploadStatus; LastUploadAccess = (Format-IsoTime $file.LastUploadAccess) })
    }
    $history = New-Object System.Collections.Generic.List[object]
    foreach ($request in $S.Recent) {
        $history.Add([ordered]@{ Time = (Format-IsoTime $request.Time); Site = $request.Site; Method = $request.Method; Uri = (Limit-Text $request.Uri)
                Status = $request.Status; Client = (Limit-Text $request.Client); Bytes = $request.Bytes; BytesReceived = $request.BytesReceived; TimeMs = $request.TimeMs })
    }
    $affected = Get-AffectedSitesByStatus
    $statuses = New-Object System.Collections.Generic.List[object]
    foreach ($status in (Get-TopCounts $S.Statuses $AggregateRows)) {
        $statuses.Add([ordered]@{ HttpStatus = $status.Key; AffectedSites = [string]$affected[$status.Key]; Requests = $status.Requests })
    }
    $classes = New-Object System.Collections.Generic.List[object]
    foreach ($class in (Get-TopCounts $S.Classifications $AggregateRows)) { $classes.Add([ordered]@{ Classification = $class.Key; Requests = $class.Requests }) }
    Write-AtomicJson $out['LIVE_TABLES.json'] ([ordered]@{
            LiveTableSource = 'ATOMIC_SESSION_LIVE_TABLES_JSON'; SessionDirectory = $session; LiveTablesRevision = $S.Revision
            CompletedRequests = $S.Accepted; LastUpdate = $Now; LiveRequestHistoryComplete = ($S.Recent.Count -eq $S.Accepted)
            W3CLogFilesTracked = $S.Tracked.Count; W3CBytesRead = $S.BytesRead; W3CDataLinesSeen = $S.DataLines
            W3CRecordsAccepted = $S.Accepted; CriticalW3CErrors = ($S.ParseErrors + $S.ReadErrors)
            LiveSites = $liveSites; LiveFiles = $liveFiles; LiveRequestHistory = $history; LiveStatuses = $statuses; LiveClassifications = $classes
        })
}

function Write-TotalsCsvs {
    $rows = New-Object System.Collections.Generic.List[object]
    foreach ($site in (Get-TopItems @($S.Sites.Values) @('BytesSent') $S.Sites.Count)) {
        $rows.Add(@($site.SiteName, $site.Requests, $site.BytesSent, $site.BytesReceived, $site.Errors4xx, $site.Errors5xx, (Get-AverageTime $site), $site.MaxTimeMs, $site.LastAccess))
    }
    Write-CsvFile $out['WEBSITE_TOTALS.csv'] @('SiteName', 'Requests', 'BytesSent', 'BytesReceived', 'Errors4xx', 'Errors5xx', 'AverageTimeMs', 'MaxTimeMs', 'LastAccess') $rows

    $rows = New-Object System.Collections.Generic.List[object]
    foreach ($f in (Get-TopItems @($S.Files.Values) @('BytesSent', 'BytesReceived') $S.Files.Count)) {
        $rows.Add(@($f.SiteName, $f.UriStem, $f.Requests, $f.BytesSent, $f.BytesReceived, $f.DownloadRequests, $f.DownloadBytesSent, $f.UploadRequests,
                $f.UploadBytesReceived, $f.SubmissionRequests, $f.MetadataRequests, $f.ActionRequests, $f.CacheValidationRequests, $f.PhysicalFileSizeBytes,
                $f.Errors, $f.LastMethod, $f.LastStatus, $f.LastDownloadStatus, $f.LastDownloadAccess, $f.LastUploadStatus, $f.LastUploadAccess, $f.LastClient, $f.LastAccess))
    }
    Write-CsvFile $out['FILE_URL_TOTALS.csv'] @('SiteName', 'UriStem', 'Requests', 'BytesSent', 'BytesReceived', 'DownloadRequests', 'DownloadBytesSent',
        'UploadRequests', 'UploadBytesReceived', 'SubmissionRequests', 'MetadataRequests', 'ActionRequests', 'CacheValidationRequests',
        'PhysicalFileSizeBytes', 'Errors', 'LastMethod', 'LastStatus', 'LastDownloadStatus', 'LastDownloadAccess', 'LastUploadStatus',
        'LastUploadAccess', 'LastClient', 'LastAccess') $rows

    $rows = New-Object System.Collections.Generic.List[object]
    foreach ($c in (Get-TopItems @($S.Clients.Values) @('Requests') $S.Clients.Count)) {
        $rows.Add(@($c.ClientIP, $c.Country, $c.Requests, $c.BytesSent, $c.BytesReceived, $c.Errors, $c.LastUri, $c.LastAccess))
    }
    Write-CsvFile $out['CLIENT_TOTALS.csv'] @('ClientIP', 'Country', 'Requests', 'BytesSent', 'BytesReceived', 'Errors', 'LastUri', 'LastAccess') $rows

    $affected = Get-AffectedSitesByStatus
    $rows = New-Object System.Collections.Generic.List[object]
    foreach ($status in (Get-TopCounts $S.Statuses $S.Statuses.Count)) { $rows.Add(@($status.Key, $status.Requests, [string]$affected[$status.Key])) }
    Write-CsvFile $out['HTTP_STATUS_TOTALS.csv'] @('HttpStatus', 'Requests', 'AffectedSites') $rows

    foreach ($table in @(@('REQUEST_CLASSIFICATION_TOTALS.csv', 'Classification', $S.Classifications), @('HTTP_METHOD_TOTALS.csv', 'Method', $S.Methods),
            @('USER_AGENT_TOTALS.csv', 'UserAgent', $S.UserAgents))) {
        $rows = New-Object System.Collections.Generic.List[object]
        foreach ($item in (Get-TopCounts $table[2] $table[2].Count)) { $rows.Add(@($item.Key, $item.Requests)) }
        Write-CsvFile $out[$table[0]] @($table[1], 'Requests') $rows
    }
}

function Format-Count($Value) { ([double]$Value).ToString('N0', $Invariant) }

function Format-Duration([double]$Seconds) { [TimeSpan]::FromSeconds([Math]::Floor([Math]::Max(0, $Seconds))).ToString('c', $Invariant) }

function Get-OptionalText($Metrics, [string]$Key, [string]$Unit) {
    if ($Metrics.Contains($Key)) { return ([string]$Metrics[$Key]) + $Unit }
    'not available'
}

# The human-readable overview shared by LIVE_DASHBOARD.txt and SUMMARY.txt.
function Get-OverviewLines($Metrics) {
    $lines = New-Object System.Collections.Generic.List[string]
    $lines.Add("State: $($Metrics.State)")
    $lines.Add("Verdict: $($Metrics.Verdict)")
    $lines.Add("Updated: $($Metrics.LastUpdate)")
    $lines.Add("Monitoring started: $startedIso   Elapsed: $(Format-Duration $Metrics.ElapsedSeconds)   Remaining: $(Format-Duration $Metrics.RemainingSeconds)")
    $lines.Add("Selected IIS sites: $($Metrics.SelectedSites)")
    $lines.Add("Completed requests: $(Format-Count $S.Accepted)   Sent: $(Format-Count $S.BytesSent) bytes   Received: $(Format-Count $S.BytesReceived) bytes")
    $lines.Add("HTTP 4xx: $(Format-Count $S.Http4xx)   HTTP 5xx: $(Format-Count $S.Http5xx)   5xx sites: $($Metrics.Http5xxAffectedSites)")
    $lines.Add("Requests per second: $($Metrics.RequestsPerSecond) (peak $($Metrics.PeakRequestsPerSecond))")
    $lines.Add("CPU: $(Get-OptionalText $Metrics 'SystemCpuPercent' ' %')   Available memory: $(Get-OptionalText $Metrics 'AvailableMemoryMB' ' MB')   Disk latency: $(Get-OptionalText $Metrics 'DiskLatencyMs' ' ms')")
    $lines.Add("NIC outbound: $(Get-OptionalText $Metrics 'PhysicalOutboundMbps' ' Mbps')   NIC inbound: $(Get-OptionalText $Metrics 'PhysicalInboundMbps' ' Mbps')")
    $lines.Add("IIS connections: $(Get-OptionalText $Metrics 'CurrentConnections' '')   Queue: $(Get-OptionalText $Metrics 'CurrentQueue' '') (peak $(Get-OptionalText $Metrics 'PeakQueue' ''))   Rejected since start: $(Get-OptionalText $Metrics 'RejectedRequestIncrease' '')")
    $lines.Add("IIS worker private bytes: $(Get-OptionalText $Metrics 'W3wpPrivateBytes' '')   Monitor working set: $($Metrics.MonitorEngineWorkingSetBytes)")
    $lines.Add("W3C collector: $($Metrics.W3CCollectorState)   Files tracked: $($Metrics.W3CLogFilesTracked)   Bytes read: $(Format-Count $S.BytesRead)   Backlog: $(Format-Count $Metrics.W3CBacklogBytes) bytes")
    $lines.Add("W3C read/parse errors: $($Metrics.CriticalW3CErrors)   IIS configuration unchanged: $($Metrics.IISConfigurationUnchanged)")
    $lines.Add("Detail rows written: $(Format-Count $S.CsvRowsWritten)   sampled out at high load: $(Format-Count $S.CsvRowsSampledOut)   not written (storage ceiling or write failure): $(Format-Count $S.CsvRowsDropped)")
    $lines.Add("Monitor-owned storage: $(Format-Count $S.OwnedBytes) of $(Format-Count (Get-StorageCeilingBytes)) bytes")
    $lines.Add('Top sites by bytes sent:')
    foreach ($site in (Get-TopItems @($S.Sites.Values) @('BytesSent') 10)) {
        $lines.Add("  $($site.SiteName): $(Format-Count $site.Requests) requests, $(Format-Count $site.BytesSent) bytes sent, 4xx $($site.Errors4xx), 5xx $($site.Errors5xx)")
    }
    $lines.Add('Top files / URLs by bytes:')
    foreach ($file in (Get-TopItems @($S.Files.Values) @('BytesSent', 'BytesReceived') 10)) {
        $lines.Add("  $($file.SiteName) $(Limit-Text $file.UriStem): $(Format-Count $file.Requests) requests, $(Format-Count ($file.BytesSent + $file.BytesReceived)) bytes")
    }
    $lines.ToArray()
}

function Write-ConfigurationIntegrity([string]$Current) {
    Write-AtomicLines $out['IIS_CONFIGURATION_INTEGRITY.txt'] @("$(Get-ProductBanner) - IIS CONFIGURATION INTEGRITY",
        '======================================================',
        "File: $(Get-IISConfigPath)",
        "SHA-256 at monitoring start: $($S.ConfigBaseline)",
        "SHA-256 at last check: $Current",
        "Last checked: $(Get-IsoNow)",
        "Unchanged since monitoring start: $(if ($S.ConfigUnchanged) { 'YES' } else { 'NO (first difference seen ' + $S.ConfigChangedAt + ')' })",
        'The monitor only reads this file; a difference means another program or an administrator changed IIS during the session.')
}

function Get-ConfigHashOrState {
    try { Get-IISConfigHash } catch { 'UNREADABLE: ' + $_.Exception.Message }
}

# Appends the requests IIS is executing for longer than a second on the monitored sites, read through
# Microsoft.Web.Administration where IIS provides it (it needs the IIS Request Monitor feature). Only
# reads runtime state; no configuration is committed. Without it the file keeps its header only.
function Add-ExecutingRequests([string]$Now) {
    if (-not $requestMonitor) { return }
    $rows = New-Object System.Collections.Generic.List[object]
    $manager = New-Object Microsoft.Web.Administration.ServerManager
    try {
        foreach ($process in $manager.WorkerProcesses) {
            foreach ($request in $process.GetRequests(1000)) {
                $site = $siteById[[string]$request.SiteId]
                if ($null -ne $site -and $rows.Count -lt $MaxActiveRequestRows) {
                    $rows.Add(@($Now, $site, $process.AppPoolName, $request.Verb, $request.Url, $request.ClientIPAddr, $request.TimeElapsed,
                            $request.PipelineState, $request.CurrentModule))
                }
            }
        }
    }
    catch { return }
    finally { $manager.Dispose() }
    if ($rows.Count -gt 0) { Add-TextLines $out['ACTIVE_REQUEST_SNAPSHOTS.csv'] @($rows | ForEach-Object { ConvertTo-CsvLine $_ }) }
}

# Re-reads the server addresses; a failed read keeps the last good ones.
function Update-NetworkTopology {
    try {
        $N.Topology = Get-ServerTopology
        $N.TopologyError = ''
        $N.Scopes.Clear()
    }
    catch {
        $N.TopologyFailures++
        $N.TopologyError = $_.Exception.Message
    }
}

# Starts the kernel network trace for the run (ending a session an abruptly ended run left behind).
# Without it the run goes on and the network figures are marked unavailable.
function Start-NetworkCapture {
    [void](Stop-NetworkCapture)
    [void][IO.Directory]::CreateDirectory($N.Folder)
    $N.Segment = Join-Path $N.Folder 'network-0.etl'
    $started = Invoke-SystemTool 'logman.exe' @('start', (Get-NetworkSessionName), '-p', 'Microsoft-Windows-Kernel-Network', '0x30', '-o', $N.Segment, '-ets')
    $N.SwitchedUtc = [DateTime]::UtcNow
    $N.StartedUtc = Format-IsoTime $N.SwitchedUtc
    if ($started.ExitCode -eq 0) { $N.Available = $true } else { $N.Reason = $started.Output }
}

# Adds one decoded event. The trace header carries the session's lost events and buffers so far;
# a send or receive event carries its size, daddr (the remote address) and saddr (the local one).
function Add-NetworkEvent([int]$Id, $Fields) {
    if ($Fields.ContainsKey('EventsLost')) {
        $N.EventsLost = [Math]::Max($N.EventsLost, [long]$Fields['EventsLost'])
        $N.BuffersLost = [Math]::Max($N.BuffersLost, [long]$Fields['BuffersLost'])
    }
    $kind = $NetworkEvents[$Id]
    if ($null -eq $kind) { return }
    $N.Events++
    $size = 0L
    $key = [string]$Fields['saddr'] + '|' + [string]$Fields['daddr']
    $scope = $N.Scopes[$key]
    if ($null -eq $scope) {
        $local = $null; $remote = $null
        if (-not ([Net.IPAddress]::TryParse([string]$Fields['saddr'], [ref]$local) -and [Net.IPAddress]::TryParse([string]$Fields['daddr'], [ref]$remote))) {
            $N.DecodeErrors++
            return
        }
        if ($N.Scopes.Count -ge 50000) { $N.Scopes.Clear() }
        $scope = Get-NetworkScope $local $remote $N.Topology
        $N.Scopes[$key] = $scope
    }
    if (-not [long]::TryParse([string]$Fields['size'], [ref]$size)) { $N.DecodeErrors++; return }
    $row = $N.Rows[$scope]
    if ($kind[0]) {
        $row.Received += $size; $row.CycleReceived += $size
        if ($kind[1]) { $row.UdpReceived += $size }
    }
    else {
        $row.Sent += $size; $row.CycleSent += $size
        if ($kind[1]) { $row.UdpSent += $size }
    }
}

# Decodes one closed trace file with tracerpt and adds its events; both files are then deleted.
function Read-NetworkTrace([string]$Path) {
    if (-not (Test-Path -LiteralPath $Path)) { return }
    $xml = $Path + '.xml'
    try {
        $decoded = Invoke-SystemTool 'tracerpt.exe' @($Path, '-o', $xml, '-of', 'XML', '-y')
        if ($decoded.ExitCode -ne 0) {
            $N.DecodeErrors++
            Add-ErrorEntry 'NETWORK' "A network trace file could not be decoded: $($decoded.Output)"
            return
        }
        $reader = [Xml.XmlReader]::Create($xml)
        try {
            $id = -1; $fields = @{}
            while (-not $reader.EOF) {
                if ($reader.NodeType -ne [Xml.XmlNodeType]::Element) { [void]$reader.Read(); continue }
                switch ($reader.LocalName) {
                    'Event' { Add-NetworkEvent $id $fields; $id = -1; $fields = @{}; [void]$reader.Read() }
                    'EventID' { $id = $reader.ReadElementContentAsInt() }
                    'Data' { $name = $reader.GetAttribute('Name'); $fields[$name] = $reader.ReadElementContentAsString() }
                    default { [void]$reader.Read() }
                }
            }
            Add-NetworkEvent $id $fields
        }
        finally { $reader.Dispose() }
    }
    finally { Remove-Item -LiteralPath $Path, $xml -Force -ErrorAction SilentlyContinue }
}

# Closes this cycle's trace file (with the final State the trace ends), adds its events and
# returns the NetworkAttribution object. Rates are the cycle's bytes over the time since the last switch.
function Update-NetworkAttribution([string]$FinalState) {
    if ($S.Cycle -gt 0 -and $S.Cycle % $NetworkTopologyCycles -eq 0) { Update-NetworkTopology }
    foreach ($row in $N.Rows.Values) { $row.CycleSent = 0L; $row.CycleReceived = 0L }
    $nowUtc = [DateTime]::UtcNow
    $seconds = ($nowUtc - $N.SwitchedUtc).TotalSeconds
    if ($N.Available -and -not $N.Ended) {
        $closed = $N.Segment
        if ($FinalState) {
            $switched = Stop-NetworkCapture
            $N.Ended = $true
            $N.Stopped = $switched.ExitCode -eq 0
        }
        else {
            $N.SegmentNumber++
            $N.Segment = Join-Path $N.Folder ('network-' + $N.SegmentNumber + '.etl')
            $switched = Invoke-SystemTool 'logman.exe' @('update', 'trace', (Get-NetworkSessionName), '-o', $N.Segment, '-ets')
        }
        $N.SwitchedUtc = $nowUtc
        if ($switched.ExitCode -ne 0) {
            $N.Ended = $true
            $N.Interrupted = $true
            $N.Reason = $switched.Output
            Add-ErrorEntry 'NETWORK' "The network trace ended early: $($switched.Output)"
        }
        Read-NetworkTrace $closed
    }
    $status = 'CAPTURING'
    $detail = $N.Topology.Detail
    if ($N.TopologyError) { $detail += "; last address read failed: $($N.TopologyError)" }
    if (-not $N.Available) { $status = 'UNAVAILABLE'; $detail += "; capture unavailable: $($N.Reason)" }
    elseif ($N.Interrupted) { $status = 'INTERRUPTED'; $detail += "; capture interrupted: $($N.Reason)" }
    elseif ($FinalState) { $status = 'FINAL' }
    $rows = foreach ($scope in $N.Rows.Keys) {
        $row = $N.Rows[$scope]
        [ordered]@{ Category = $scope; BytesSent = $row.Sent; BytesReceived = $row.Received; UdpBytesSent = $row.UdpSent; UdpBytesReceived = $row.UdpReceived
            OutboundMbps = (Get-FiniteNumber ($row.CycleSent * 8.0 / $seconds / 1000000.0) 3); InboundMbps = (Get-FiniteNumber ($row.CycleReceived * 8.0 / $seconds / 1000000.0) 3)
        }
    }
    [ordered]@{
        Available = $N.Available; Complete = ($N.Available -and -not $N.Interrupted -and $N.EventsLost -eq 0 -and $N.BuffersLost -eq 0 -and $N.DecodeErrors -eq 0)
        Status = $status; EventsObserved = $N.Events; EventsLost = $N.EventsLost; BuffersLost = $N.BuffersLost; DecodeErrors = $N.DecodeErrors
        TopologyRefreshFailures = $N.TopologyFailures; Detail = $detail; StartedUtc = $N.StartedUtc; UpdatedUtc = (Format-IsoTime $nowUtc); Rows = @($rows)
    }
}

function Invoke-Cycle([string]$FinalState) {
    Update-Storage
    Update-TrackedFiles
    Read-Logs
    $detailWriter.Flush()
    $counters = Read-HostCounters
    Add-ExecutingRequests (Get-IsoNow)
    $configHash = Get-ConfigHashOrState
    if ($S.ConfigUnchanged -and $configHash -ne $S.ConfigBaseline) {
        $S.ConfigUnchanged = $false
        $S.ConfigChangedAt = Get-IsoNow
        Write-ConfigurationIntegrity $configHash
    }

    $nowUtc = [DateTime]::UtcNow
    $now = Get-IsoNow
    $elapsed = [Math]::Max(0.0, ($nowUtc - $startUtc).TotalSeconds)
    $interval = ($nowUtc - $S.LastCycleUtc).TotalSeconds
    $rps = 0.0
    if ($interval -gt 0) { $rps = [Math]::Round(($S.Accepted - $S.LastAccepted) / $interval, 2) }
    $S.LastAccepted = $S.Accepted
    $S.LastCycleUtc = $nowUtc
    $backlog = 0L
    foreach ($entry in $S.Tracked.Values) { if ($entry.Length -gt $entry.Offset) { $backlog += $entry.Length - $entry.Offset } }
    $collector = 'TAILING ' + $S.Tracked.Count + ' W3C LOG FILE(S)'
    if ($S.Tracked.Count -eq 0) { $collector = 'WAITING FOR IIS W3C LOG FILES' }
    elseif ($backlog -gt 0) { $collector = 'CATCHING UP WITH W3C LOG BACKLOG' }
    if ($FinalState) { $collector = 'FINALIZED' }
    $state = 'RUNNING'
    if ($FinalState) { $state = $FinalState }
    $workingSet = [Diagnostics.Process]::GetCurrentProcess().WorkingSet64
    Update-Peak 'Rps' $rps

    $m = [ordered]@{
        State = $state; LastUpdate = $now; SessionDirectory = $session; MonitoringStarted = $startedIso; DurationHours = [int]$run.DurationHours
        Verdict = ''; Computer = [Environment]::MachineName; SelectedSites = (@($sites | ForEach-Object { $_.Name }) -join ', ')
        ElapsedSeconds = [long]$elapsed; RemainingSeconds = [long][Math]::Max(0.0, $durationSeconds - $elapsed)
        CompletedRequests = $S.Accepted; CompletedBytesSent = $S.BytesSent; CompletedBytesReceived = $S.BytesReceived
        Http4xx = $S.Http4xx; Http5xx = $S.Http5xx; Http5xxAffectedSites = (Get-5xxSites); CriticalW3CErrors = ($S.ParseErrors + $S.ReadErrors)
        IISConfigurationUnchanged = $S.ConfigUnchanged; W3CCollectorState = $collector; W3CLogFilesTracked = $S.Tracked.Count
        W3CBytesRead = $S.BytesRead; W3CBacklogBytes = $backlog; W3CDataLinesSeen = $S.DataLines; W3CRecordsAccepted = $S.Accepted
        RequestsPerSecond = $rps; PeakRequestsPerSecond = $S.Peak['Rps']
    }
    if ($counters.ContainsKey('Cpu')) {
        $value = [Math]::Round($counters['Cpu'], 1); Update-Peak 'Cpu' $value
        $m.SystemCpuPercent = $value; $m.PeakSystemCpuPercent = $S.Peak['Cpu']
    }
    if ($counters.ContainsKey('MemoryMB')) {
        $value = [long]$counters['MemoryMB']; Update-Peak 'MemoryMB' $value
        $m.AvailableMemoryMB = $value; $m.MinimumAvailableMemoryMB = $S.Minimum['MemoryMB']
    }
    if ($counters.ContainsKey('DiskSeconds')) { $m.DiskLatencyMs = [Math]::Round($counters['DiskSeconds'] * 1000.0, 2) }
    if ($counters.ContainsKey('NicSent')) {
        $value = [Math]::Round($counters['NicSent'] * 8.0 / 1000000.0, 3); Update-Peak 'NicSent' $value
        $m.PhysicalOutboundMbps = $value; $m.PeakPhysicalOutboundMbps = $S.Peak['NicSent']
    }
    if ($counters.ContainsKey('NicReceived')) { $m.PhysicalInboundMbps = [Math]::Round($counters['NicReceived'] * 8.0 / 1000000.0, 3) }
    if ($counters.ContainsKey('Connections')) {
        $value = [long]$counters['Connections']; Update-Peak 'Connections' $value
        $m.CurrentConnections = $value; $m.PeakConnections = $S.Peak['Connections']; $m.SampledPeakConnections = $S.Peak['Connections']
        $m.ConnectionPeakSource = 'SAMPLED_CURRENT_CONNECTIONS'
    }
    if ($counters.ContainsKey('Queue')) {
        $value = [long]$counters['Queue']; Update-Peak 'Queue' $value
        $S.QueueSamples++
        if ($value -gt 0) { $S.QueuePositiveSamples++ }
        $m.CurrentQueue = $value; $m.PeakQueue = $S.Peak['Queue']; $m.QueuePositiveSamples = $S.QueuePositiveSamples; $m.QueueSamples = $S.QueueSamples
    }
    $rejected = 0L
    if ($counters.ContainsKey('Rejected')) {
        if ($null -eq $S.RejectedBaseline) { $S.RejectedBaseline = [long]$counters['Rejected'] }
        $rejected = [long][Math]::Max(0, [long]$counters['Rejected'] - $S.RejectedBaseline)
        $m.RejectedRequestIncrease = $rejected
    }
    if ($counters.ContainsKey('W3wpBytes')) {
        $m.W3wpPrivateBytes = [long]$counters['W3wpBytes']
        $m.CombinedIISAndMonitorRamBytes = [long]$counters['W3wpBytes'] + $workingSet
    }
    $m.MonitorEngineWorkingSetBytes = $workingSet
    $m.MonitorOwnedBytes = $S.OwnedBytes
    $m.StorageCeilingBytes = Get-StorageCeilingBytes
    $m.Verdict = Get-Verdict $rejected
    $m.PerformanceCsv = $out['PERFORMANCE_SAMPLES.csv']
    $m.CompletedRequestsCsv = $out['COMPLETED_REQUESTS.csv']
    $m.WebsiteTotalsCsv = $out['WEBSITE_TOTALS.csv']
    $m.FileTotalsCsv = $out['FILE_URL_TOTALS.csv']
    $m.StatusTotalsCsv = $out['HTTP_STATUS_TOTALS.csv']
    $m.ClassificationTotalsCsv = $out['REQUEST_CLASSIFICATION_TOTALS.csv']
    $m.NetworkAttribution = Update-NetworkAttribution $FinalState
    Write-AtomicJson $out['NETWORK_TRAFFIC.json'] $m.NetworkAttribution

    # LIVE_TABLES.json is rewritten only when the totals changed (and always for the final State),
    # and before the metrics that name its revision.
    if ($S.Changed -or $FinalState) { Publish-LiveTables $now }
    $m.LiveTablesJson = $out['LIVE_TABLES.json']
    $m.LiveTablesRevision = $S.Revision
    $m.LiveTablesCompletedRequests = $S.Accepted
    Write-AtomicJson $out['LIVE_METRICS.json'] $m
    Write-AtomicJson (Join-Path $context.Current 'LIVE_METRICS.json') $m

    Add-TextLines $out['PERFORMANCE_SAMPLES.csv'] @(ConvertTo-CsvLine @($now, $m['PhysicalOutboundMbps'], $m['PhysicalInboundMbps'], $rps,
            $m['CurrentConnections'], $m['SystemCpuPercent'], $m['DiskLatencyMs'], $m['AvailableMemoryMB'], $m['CurrentQueue'], $m['W3wpPrivateBytes'],
            $workingSet, $S.Accepted, $S.Http4xx, $S.Http5xx, $backlog))
    # The totals CSVs are the GUI's fallback only. A rewrite that becomes slow under heavy load is
    # spaced out so that it takes at most a fifth of the time.
    if ($S.Changed) { $S.TotalsDirty = $true }
    $S.Changed = $false
    if ($FinalState -or ($S.TotalsDirty -and ($nowUtc - $S.TotalsWrittenUtc).TotalSeconds -ge 5 * $S.TotalsSeconds)) {
        $watch = [Diagnostics.Stopwatch]::StartNew()
        Write-TotalsCsvs
        $S.TotalsSeconds = $watch.Elapsed.TotalSeconds
        $S.TotalsWrittenUtc = $nowUtc
        $S.TotalsDirty = $false
    }

    $overview = Get-OverviewLines $m
    $dashboard = @("$(Get-ProductBanner) - LIVE DASHBOARD", '==============================================') + $overview
    Write-AtomicLines $out['LIVE_DASHBOARD.txt'] $dashboard
    Write-AtomicLines (Join-Path $context.Current 'LIVE_DASHBOARD.txt') $dashboard
    $detailState = 'ACTIVE: every request is written'
    if ($S.CsvRowsSampledOut -gt 0) { $detailState = 'ACTIVE: sampled at high load (HTTP errors always kept)' }
    if ($S.DetailAllowance -le 0 -or $S.DetailLimitHit) { $detailState = 'LIMITED: new detail rows are not written near the storage ceiling; totals stay exact' }
    Write-AtomicLines $out['STORAGE_BUDGET.txt'] @("$(Get-ProductBanner) - STORAGE BUDGET", '============================================',
        "Updated: $now",
        "Ceiling: $(Format-Count (Get-StorageCeilingBytes)) bytes (Sessions, Packages, Current, engine and package staging files)",
        "Monitor-owned now: $(Format-Count $S.OwnedBytes) bytes",
        "This session: $(Format-Count $S.SessionBytes) bytes",
        "Reserve kept for live files and reports: $(Format-Count $StorageReserveBytes) bytes",
        "Detail CSV allowance left: $(Format-Count ([Math]::Max(0L, $S.DetailAllowance))) bytes",
        "Detail CSV (COMPLETED_REQUESTS.csv): $detailState",
        "Detail bytes written: $(Format-Count $S.CsvBytesWritten)   rows written: $(Format-Count $S.CsvRowsWritten)   sampled out: $(Format-Count $S.CsvRowsSampledOut)   not written: $(Format-Count $S.CsvRowsDropped)",
        'Sessions are never deleted automatically; remove old ones with Manage Logs.')

    if ($S.Cycle -eq 0) {
        Write-TaskStatus $context 'RUNNING' 'MONITORING WORKER ACTIVE' $session
        Write-Trace 'First live snapshot published.'
    }
    $S.Cycle++
    if (-not $FinalState) { return }

    Write-ConfigurationIntegrity $configHash
    $summary = @("$(Get-ProductBanner) - SESSION SUMMARY", '================================================', "Session: $session",
        "Monitoring ended: $now") + $overview + @(
        "Final State: $state",
        'IIS writes its W3C logs in buffered blocks, so requests that IIS had not yet flushed when monitoring ended are not in these totals.',
        'Access: read-only. IIS configuration, logs, sites and application pools were not changed.')
    Write-AtomicLines $out['SUMMARY.txt'] $summary
    Write-AtomicLines (Join-Path $context.Current 'SUMMARY.txt') $summary
    $result = [ordered]@{
        State = $state; Verdict = $m.Verdict; SessionDirectory = $session; MonitoringStarted = $startedIso; MonitoringEnded = $now
        ElapsedSeconds = $m.ElapsedSeconds; DurationHours = $m.DurationHours; SelectedSites = @($sites | ForEach-Object { $_.Name })
        CompletedRequests = $S.Accepted; CompletedBytesSent = $S.BytesSent; CompletedBytesReceived = $S.BytesReceived
        Http4xx = $S.Http4xx; Http5xx = $S.Http5xx; CriticalW3CErrors = $m.CriticalW3CErrors; W3CBacklogBytes = $backlog
        IISConfigurationUnchanged = $S.ConfigUnchanged; DetailRowsWritten = $S.CsvRowsWritten; DetailRowsSampledOut = $S.CsvRowsSampledOut
        DetailRowsNotWritten = $S.CsvRowsDropped; MonitorOwnedBytes = $S.OwnedBytes; StorageCeilingBytes = Get-StorageCeilingBytes
        EngineBuild = [string]$context.Settings.EngineBuild
    }
    Write-AtomicJson $out['RUN_RESULT.json'] $result
    Write-AtomicJson (Join-Path $context.Current 'RUN_RESULT.json') $result
    Add-TextLines $out['ERRORS_COMPACT.txt'] @("$now | END | $state with $($m.CriticalW3CErrors) W3C read/parse error(s).")
    Write-TaskStatus $context $state $m.Verdict $session
    Write-Trace "Worker finished: $state."
}

# --- Start-up -------------------------------------------------------------------------------------

Write-Trace "Worker started (process $PID, PowerShell $($PSVersionTable.PSVersion))."
[void][Reflection.Assembly]::LoadFrom((Join-Path $context.EngineRoot 'IISMonitor.Runtime.exe'))
[CynoVan.IISMonitor.HighThroughputW3C]::Reset()
$selected = @($run.SelectedSites)
$definitions = @(Get-IISSiteDefinitions)
$sites = @($definitions | Where-Object { $selected -contains $_.Name })
foreach ($site in $sites) {
    [CynoVan.IISMonitor.HighThroughputW3C]::RegisterSite($site.Name, $site.Id, [string[]]$site.VirtualPaths, [string[]]$site.PhysicalPaths)
}
Write-Trace "Parser loaded from IISMonitor.Runtime.exe; $($sites.Count) of $($selected.Count) selected site(s) registered: $(@($sites | ForEach-Object { $_.Name }) -join ', ')."
$initialOffsets = @{}
foreach ($file in @($run.InitialFiles)) { if ($null -ne $file) { $initialOffsets[[string]$file.Path] = [long]$file.Offset } }

Add-TextLines $out['ERRORS_COMPACT.txt'] @("$(Get-ProductBanner) - READ AND PARSE ERRORS", '================================================',
    'Each entry: time | area | site | file | problem. W3C READ and W3C PARSE entries count as CriticalW3CErrors.')
Write-CsvFile $out['ACTIVE_REQUEST_SNAPSHOTS.csv'] @('Timestamp', 'SiteName', 'AppPool', 'Verb', 'Url', 'ClientIP', 'TimeElapsedMs', 'PipelineState', 'CurrentModule') @()
$siteById = @{}
foreach ($site in $sites) { $siteById[[string]$site.Id] = $site.Name }
$requestMonitor = $false
$administration = Join-PathParts @([IO.Path]::GetDirectoryName([IO.Path]::GetDirectoryName((Get-IISConfigPath))), 'Microsoft.Web.Administration.dll')
if (Test-Path -LiteralPath $administration) {
    try { Add-Type -Path $administration; $requestMonitor = $true } catch { Write-Trace "IIS executing requests unavailable: $($_.Exception.Message)" }
}
$inventory = New-Object System.Collections.Generic.List[object]
foreach ($site in $definitions) {
    $inventory.Add(@($site.Id, $site.Name, ($selected -contains $site.Name), $site.Bindings, $site.LogEnabled, $site.LogFormat, $site.LogTargetW3C,
            $site.HttpLoggingFeatureState, $site.LogDirectory, $site.LogExtFileFlags, ($site.CustomLogFields -join ', '),
            (@(for ($i = 0; $i -lt $site.VirtualPaths.Length; $i++) { $site.VirtualPaths[$i] + ' = ' + $site.PhysicalPaths[$i] }) -join '; ')))
}
Write-CsvFile $out['IIS_SITE_INVENTORY.csv'] @('SiteId', 'SiteName', 'Selected', 'Bindings', 'LogEnabled', 'LogFormat', 'LogTargetW3C',
    'HttpLoggingFeatureState', 'LogDirectory', 'LogExtFileFlags', 'CustomLogFields', 'VirtualDirectories') $inventory
# IIS field name, W3C column name(s) and what the monitor uses it for.
$capabilities = @(
    @('Date', 'date', 'Request time (required)'), @('Time', 'time', 'Request time (required)'),
    @('SiteName', 's-sitename', 'Site attribution; without it the log folder decides the site'),
    @('Method', 'cs-method', 'Method and transfer direction (required)'), @('UriStem', 'cs-uri-stem', 'File / URL and physical file (required)'),
    @('UriQuery', 'cs-uri-query', 'Query string in the request detail'), @('HttpStatus', 'sc-status', 'Status totals, errors and verdict (required)'),
    @('HttpSubStatus', 'sc-substatus', 'Error detail'), @('Win32Status', 'sc-win32-status', 'Error detail'),
    @('ClientIP', 'c-ip', 'Client totals'), @('BytesSent', 'sc-bytes', 'Bytes sent from server'), @('BytesRecv', 'cs-bytes', 'Bytes received by server'),
    @('TimeTaken', 'time-taken', 'Durations and per-request Mbps'), @('UserAgent', 'cs(User-Agent)', 'User agents and bot heuristic'),
    @('Referer', 'cs(Referer)', 'Referer in the request detail'), @('ProtocolVersion', 'cs-version', 'HTTP version in the request detail'))
$customCapabilities = @(
    @('CF-Connecting-IP or X-Forwarded-For (custom field)', 'CF-Connecting-IP, CFConnectingIP, X-Forwarded-For', 'Original client address behind a proxy'),
    @('CF-IPCountry (custom field)', 'CF-IPCountry, CFIPCountry', 'Client country'), @('CF-Ray (custom field)', 'CF-Ray, CFRay', 'Cloudflare request id'))
$capabilityRows = New-Object System.Collections.Generic.List[object]
foreach ($site in $sites) {
    foreach ($c in $capabilities) { $capabilityRows.Add(@($site.Name, $c[0], $c[1], $(if ($site.LogFields -contains $c[0]) { 'YES' } else { 'NO' }), $c[2])) }
    foreach ($c in $customCapabilities) {
        $logged = @($c[1].Split(',') | ForEach-Object { $_.Trim() } | Where-Object { $site.CustomLogFields -contains $_ }).Count -gt 0
        $capabilityRows.Add(@($site.Name, $c[0], $c[1], $(if ($logged) { 'YES' } else { 'NO' }), $c[2]))
    }
}
Write-CsvFile $out['READ_ONLY_FIELD_CAPABILITIES.csv'] @('SiteName', 'IISField', 'W3CColumn', 'Logged', 'UsedFor') $capabilityRows

$S.ConfigBaseline = Get-ConfigHashOrState
Write-ConfigurationIntegrity $S.ConfigBaseline
$hasGetCounter = $null -ne (Get-Command Get-Counter -ErrorAction SilentlyContinue)
Update-NetworkTopology
Start-NetworkCapture
Write-Trace "Network trace: $(if ($N.Available) { 'started' } else { 'unavailable: ' + $N.Reason }); $($N.Topology.Detail)."
Add-TextLines $out['PERFORMANCE_SAMPLES.csv'] @(ConvertTo-CsvLine $PerformanceHeader)
# ProcessBatch writes the detail rows (no header) through this writer; readers may open the file meanwhile.
$detailStream = New-Object System.IO.FileStream($out['COMPLETED_REQUESTS.csv'], [IO.FileMode]::Append, [IO.FileAccess]::Write, [IO.FileShare]'ReadWrite, Delete')
$detailWriter = New-Object System.IO.StreamWriter($detailStream, (New-Object System.Text.UTF8Encoding($false)))
$detailWriter.WriteLine((ConvertTo-CsvLine $DetailHeader))
Write-Trace "Host counters: $(if ($hasGetCounter) { 'Get-Counter available' } else { 'Get-Counter not available; host figures are left out' })."

# --- Main loop ------------------------------------------------------------------------------------

try {
    $final = $null
    while ($null -eq $final) {
        $cycleStart = [DateTime]::UtcNow
        if (Test-Path -LiteralPath $context.StopFile) { $final = 'STOPPED GRACEFULLY BY REQUEST' }
        elseif (($cycleStart - $startUtc).TotalSeconds -ge $durationSeconds) { $final = 'COMPLETED' }
        try { Invoke-Cycle $final }
        catch {
            if ($final) { throw }
            Add-ErrorEntry 'WORKER' "Cycle failed: $($_.Exception.Message)"
        }
        if ($null -eq $final) {
            $wait = $CycleSeconds - ([DateTime]::UtcNow - $cycleStart).TotalSeconds
            if ($wait -gt 0) { Start-Sleep -Milliseconds ([int]($wait * 1000)) }
        }
    }
}
finally {
    $detailWriter.Dispose()
    if ($N.Available -and -not $N.Stopped) { [void](Stop-NetworkCapture) }
    Remove-Item -LiteralPath $context.WorkerPidFile -Force -ErrorAction SilentlyContinue
}

# AI Creations Now IIS Monitor 3 - prepares the temporary engine (Engine\Install-Engine.ps1).
# Writes Engine\Config\settings.json and registers (or refreshes) the worker task, which has no
# trigger and runs only when started. Idempotent; prints nothing on success.
param([string]$DesktopRoot)

$ErrorActionPreference = 'Stop'
$TaskName = 'AI Creations Now IIS Monitor 3.0 Worker'

try {
    $engineRoot = $PSScriptRoot
    if (-not $DesktopRoot) { $DesktopRoot = [Environment]::GetFolderPath('DesktopDirectory') }
    $resultRoot = [IO.Path]::Combine($DesktopRoot, 'AI Creations Now IIS Monitor Results')

    # The Windows PowerShell the product uses; otherwise the PowerShell running this script.
    $powerShell = [IO.Path]::Combine([string]$env:WINDIR, 'System32', 'WindowsPowerShell', 'v1.0', 'powershell.exe')
    if (-not $env:WINDIR -or -not (Test-Path -LiteralPath $powerShell -PathType Leaf)) {
        $powerShell = (Get-Process -Id $PID).Path
    }

    $configRoot = [IO.Path]::Combine($engineRoot, 'Config')
    if (-not (Test-Path -LiteralPath $configRoot -PathType Container)) {
        New-Item -ItemType Directory -Path $configRoot -Force | Out-Null
    }
    $settings = [ordered]@{
        Version     = '3.0.20'
        EngineBuild = '3.0.20-E-HIGHLOAD-HF6-RAMSAFE2-QATTN1-NET2-FLICKER1'
        DesktopRoot = $DesktopRoot
        ResultRoot  = $resultRoot
        PowerShell  = $powerShell
        EngineRoot  = $engineRoot
    }
    $settingsPath = [IO.Path]::Combine($configRoot, 'settings.json')
    $temporary = $settingsPath + '.tmp'
    [IO.File]::WriteAllText($temporary, (ConvertTo-Json -InputObject $settings), (New-Object System.Text.UTF8Encoding($false)))
    Move-Item -LiteralPath $temporary -Destination $settingsPath -Force

    Import-Module ScheduledTasks -ErrorAction Stop
    $taskRunner = [IO.Path]::Combine($engineRoot, 'TaskRunner.ps1')
    $arguments = '-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File "' + $taskRunner + '"'
    $action = New-ScheduledTaskAction -Execute $powerShell -Argument $arguments
    $taskSettings = New-ScheduledTaskSettingsSet -ExecutionTimeLimit ([TimeSpan]::Zero) -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -MultipleInstances IgnoreNew
    $principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest
    Register-ScheduledTask -TaskName $TaskName -Action $action -Settings $taskSettings -Principal $principal `
        -Description 'AI Creations Now IIS Monitor 3.0 read-only worker. No trigger; started by the IIS Monitor application.' -Force | Out-Null
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}

# MyRGB's setup steps that need administrator rights; Cooling's "Install the helper" and
# "Remove the helper" run it elevated.
#   -InstallSensors <folder> -User <DOMAIN\user>
#       registers and starts the scheduled task \MyRGB\SensorsHelper, which runs
#       <folder>\MyRGB.Sensors.Helper.exe --allow <user> with the highest rights at every logon
#   -RemoveSensors
#       stops the helper and removes that task
param(
    [string]$InstallSensors,
    [string]$User,
    [switch]$RemoveSensors
)
$ErrorActionPreference = 'Stop'
$taskPath = '\MyRGB\'
$taskName = 'SensorsHelper'

if ($RemoveSensors) {
    Stop-ScheduledTask -TaskPath $taskPath -TaskName $taskName -ErrorAction SilentlyContinue
    Unregister-ScheduledTask -TaskPath $taskPath -TaskName $taskName -Confirm:$false -ErrorAction SilentlyContinue
    Get-Process -Name 'MyRGB.Sensors.Helper' -ErrorAction SilentlyContinue | Stop-Process -Force
    exit 0
}

if ($InstallSensors) {
    $helper = Join-Path $InstallSensors 'MyRGB.Sensors.Helper.exe'
    if (-not (Test-Path $helper)) { throw "$helper is missing." }
    $arguments = if ($User) { "--allow `"$User`"" } else { '' }
    $action = New-ScheduledTaskAction -Execute $helper -Argument $arguments -WorkingDirectory $InstallSensors
    $trigger = New-ScheduledTaskTrigger -AtLogOn
    $principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest
    $settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit ([TimeSpan]::Zero)
    Register-ScheduledTask -TaskPath $taskPath -TaskName $taskName -Action $action -Trigger $trigger `
        -Principal $principal -Settings $settings -Force | Out-Null
    Start-ScheduledTask -TaskPath $taskPath -TaskName $taskName
    exit 0
}

Write-Error 'Pass -InstallSensors <folder> -User <DOMAIN\user>, or -RemoveSensors.'
exit 1

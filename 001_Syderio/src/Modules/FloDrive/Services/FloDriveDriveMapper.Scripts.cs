using System;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// The PowerShell fragments the setup, rollback, mount and watchdog scripts share: protected
/// writers for the machine state and the pause marker, the watchdog's diagnostics, the setup
/// mount check, the rollback script and the removal of retired update tasks.
/// </summary>
public static partial class FloDriveDriveMapper
{
    /// <summary>
    /// Defines Write-FloProtectedState. The state is staged beside flodrive.json, locked to
    /// SYSTEM and Administrators (Users read) and then moved over the live file, so a reader sees
    /// the old or the new state, never half of one. A failure throws to the caller.
    /// </summary>
    internal static string BuildProtectedStateWriter() => string.Join("\r\n", new[]
    {
        "function Write-FloProtectedState($state) {",
        "  $statePath = '" + FloMachineStatePath.Replace("'", "''") + "'",
        "  $staged = $statePath + '.' + [guid]::NewGuid().ToString('N') + '.tmp'",
        "  try {",
        "    ($state | ConvertTo-Json -Depth 8) | Set-Content -LiteralPath $staged -Encoding UTF8 -ErrorAction Stop",
        "    & icacls $staged /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(R)' | Out-Null",
        "    if ($LASTEXITCODE -ne 0) { throw 'the FloDrive machine state could not be protected' }",
        "    Move-Item -LiteralPath $staged -Destination $statePath -Force -ErrorAction Stop",
        "  } finally { if (Test-Path -LiteralPath $staged) { Remove-Item -LiteralPath $staged -Force -ErrorAction SilentlyContinue } }",
        "}",
    });

    /// <summary>
    /// Defines Write-FloPauseMarker for the watchdog's $marker, with the same staging and ACL as
    /// the machine state. A failure throws, so the watchdog never stops Resilio without a record.
    /// </summary>
    internal static string BuildProtectedPauseWriter() => string.Join("\r\n", new[]
    {
        "function Write-FloPauseMarker($record) {",
        "  New-Item -ItemType Directory -Force -Path (Split-Path -Parent $marker) | Out-Null",
        "  $staged = $marker + '.' + [guid]::NewGuid().ToString('N') + '.tmp'",
        "  try {",
        "    ($record | ConvertTo-Json -Depth 8) | Set-Content -LiteralPath $staged -Encoding UTF8 -ErrorAction Stop",
        "    & icacls $staged /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(R)' | Out-Null",
        "    if ($LASTEXITCODE -ne 0) { throw 'the pause marker could not be protected' }",
        "    Move-Item -LiteralPath $staged -Destination $marker -Force -ErrorAction Stop",
        "  } finally { if (Test-Path -LiteralPath $staged) { Remove-Item -LiteralPath $staged -Force -ErrorAction SilentlyContinue } }",
        "}",
    });

    /// <summary>
    /// Defines Get-MountLogTail, Write-DiagnosticEvent and Start-DiagnosticPublish for the
    /// watchdog. An event is added to the day's event file only when it differs from the last
    /// one, so a healthy drive checked every minute adds one line, not 1,440 a day; last-state.json
    /// always holds the latest check. Publishing copies the changed files to the drive's shared
    /// history folder for this computer. Nothing here can fail the watchdog.
    /// </summary>
    internal static string BuildWatchdogDiagnosticFunctions() => string.Join("\r\n", new[]
    {
        "function Get-MountLogTail {",
        "  try { return ((@(Get-Content -LiteralPath $log -Tail 20 -ErrorAction Stop)) -join ' | ') } catch { return '' }",
        "}",
        "function Write-DiagnosticEvent([string]$eventName, [string]$probeResult, [string]$detail, [int]$exitCode) {",
        "  try {",
        "    New-Item -ItemType Directory -Force -Path $diagnostics | Out-Null",
        "    $previous = $null; try { $previous = Get-Content -LiteralPath $diagnosticState -Raw -ErrorAction Stop | ConvertFrom-Json } catch { }",
        "    $record = [ordered]@{ atUtc = [DateTimeOffset]::UtcNow.ToString('O'); machine = $env:COMPUTERNAME; event = $eventName; probe = $probeResult; detail = $detail; exitCode = $exitCode; vhdPath = $vhdx }",
        "    if (-not $previous -or [string]$previous.event -ne $eventName -or [string]$previous.probe -ne $probeResult) {",
        "      Add-Content -LiteralPath (Join-Path $diagnostics ('events-' + (Get-Date -Format 'yyyyMMdd') + '.jsonl')) -Value ($record | ConvertTo-Json -Compress) -Encoding UTF8",
        "    }",
        "    ($record | ConvertTo-Json) | Set-Content -LiteralPath $diagnosticState -Encoding UTF8",
        "  } catch { L ('watchdog diagnostics could not be written: ' + $_.Exception.Message) }",
        "}",
        "function Start-DiagnosticPublish {",
        "  try {",
        "    if (-not (Test-Path -LiteralPath ($letter + ':\\'))) { return }",
        "    $target = Join-Path $diagnosticShared $env:COMPUTERNAME",
        "    New-Item -ItemType Directory -Force -Path $target | Out-Null",
        "    foreach ($file in @(Get-ChildItem -LiteralPath $diagnostics -File -ErrorAction Stop)) {",
        "      $copy = Join-Path $target $file.Name",
        "      if (-not (Test-Path -LiteralPath $copy) -or (Get-Item -LiteralPath $copy).LastWriteTimeUtc -lt $file.LastWriteTimeUtc) { Copy-Item -LiteralPath $file.FullName -Destination $copy -Force }",
        "    }",
        "  } catch { L ('watchdog diagnostics could not be published: ' + $_.Exception.Message) }",
        "}",
    });

    /// <summary>
    /// Setup runs the installed mount script at once, then proves the image's data partition
    /// holds the letter as an NTFS FloDrive volume; $vol is that volume. Any other outcome throws
    /// and nothing is saved.
    /// </summary>
    internal static string BuildSetupMountAndVerifyScript() => string.Join("\r\n", new[]
    {
        "$setupPowerShell = Join-Path $env:SystemRoot 'System32\\WindowsPowerShell\\v1.0\\powershell.exe'",
        "& $setupPowerShell -NoProfile -NonInteractive -ExecutionPolicy Bypass -File $mount",
        "$setupMountExit = $LASTEXITCODE",
        "Write-Host ('STEP mount script exit=' + $setupMountExit)",
        "if ($setupMountExit -ne 0) { throw ('The FloDrive mount script failed (exit ' + $setupMountExit + '). See C:\\ProgramData\\Syderio\\flodrive-mount.log.') }",
        "$setupImage = Get-DiskImage -ImagePath $vhd -ErrorAction Stop",
        "$setupPartition = Get-FloDataPartition $setupImage",
        "if ([string]$setupPartition.DriveLetter -ne $letter) { throw ('The FloDrive volume did not take ' + $letter + ': after mounting.') }",
        "$vol = Get-Volume -Partition $setupPartition -ErrorAction Stop",
    });

    /// <summary>
    /// Fills the rollback template. Values that land in single-quoted literals have ' doubled.
    /// </summary>
    internal static string BuildRollbackScript(char letter, string vhdPath, string substBackingPath, bool deleteVhdFile) =>
        RollbackTemplate
            .Replace("__VHD__", vhdPath.Replace("'", "''"))
            .Replace("__LETTER__", letter.ToString())
            .Replace("__BACKING__", substBackingPath.Replace("'", "''"))
            .Replace("__MOUNTPS1__", FloMountScriptPath)
            .Replace("__MOUNTBAKPS1__", FloMountScriptBackupPath)
            .Replace("__WATCHPS1__", FloWatchdogScriptPath)
            .Replace("__WATCHBAKPS1__", FloWatchdogScriptBackupPath)
            .Replace("__PAUSEMARKER__", FloWatchdogPauseStatePath)
            .Replace("__DELETE__", deleteVhdFile ? "$true" : "$false")
            .Replace("__LABEL__", FloDriveLabel)
            .Replace("__TASK__", FloVhdMountTaskName)
            .Replace("__WATCHTASK__", FloVhdWatchdogTaskName);

    /// <summary>
    /// Syderio installs its own updates, so any older Syderio update task still registered is
    /// unregistered. The Desktop Update task is the current one and is kept. Logs with L.
    /// </summary>
    internal static string BuildRetiredUpdateTaskRemoval() => string.Join("\r\n", new[]
    {
        "try {",
        "  foreach ($retired in @(Get-ScheduledTask -TaskPath '\\' -ErrorAction SilentlyContinue | Where-Object { $_.TaskName -like 'Syderio*Update*' -and $_.TaskName -ne '" + DesktopUpdateTaskName + "' })) {",
        "    Unregister-ScheduledTask -TaskName $retired.TaskName -TaskPath '\\' -Confirm:$false -ErrorAction SilentlyContinue",
        "    L ('retired update task removed: ' + $retired.TaskName)",
        "  }",
        "} catch { L ('retired update task check failed: ' + $_.Exception.Message) }",
    });
}

/*
 * Produces PowerShell fragments as C# strings, fills their placeholder tokens with paths, letters
 * and limits through chained Replace calls, and keeps installed script files in step with those
 * templates. The shrink fragment runs at most one compaction per scheduled start. When a request
 * file exists and the JSON state record allows it, the mount script starts itself again as a
 * hidden child flagged by an environment variable; that child calls FloDriveVhdCompactor.Compact
 * and exits with its code, which the parent records. The ReTrim fragment turns a request file into
 * a background Optimize-Volume -ReTrim job, the storage fragment resolves an attached image to its
 * one data partition, and the watchdog fragment restores the mount script and its scheduled task.
 * EnsureFloDriveScriptsCurrent rebuilds the mount and watchdog texts from saved machine state and
 * rewrites only existing files whose text differs.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows;
using Syderio.Helpers;
using Syderio.Shared;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// FloDrive drive mapping: builds the boot-mount and watchdog PowerShell scripts that
/// re-attach the .vhdx and assign its letter, and keeps the installed copies current.
/// </summary>
public static partial class FloDriveDriveMapper
{
    /// <summary>
    /// The returned text defines functions and one top-level statement for a host PowerShell script
    /// that must already provide $vhdx, $log, $RepairSystemLetter, the logger L,
    /// Invoke-FloFindAttached and Initialize-FloDirectAttach. When qdriveLockAware is true, no
    /// compaction ever runs and each scheduled start counts a 'lock' failure instead. The first
    /// such start stores attempts = 1, and the next one, at least 30 minutes later, reaches 2
    /// tries, removes the request file and records gaveUp.
    /// </summary>
    internal static string BuildShrinkFunctions(bool qdriveLockAware)
    {
        // After substitution the step runs in this order. With no request file it returns at once,
        // a request older than 30 days is dropped, and a manual letter repair or a parent other
        // than svchost or taskeng leaves it for later. A try within 30 minutes of the last is
        // skipped, one already tried twice is dropped, lock-aware mode counts a failure, and an
        // attached image defers it. Finally the 'running' record must be saved before the child
        // starts. Example: with stored attempts 1 and a child exit of 23, attempt 2 hits the
        // limit, the request is removed and gaveUp is saved.
        const string ShrinkFunctions = @"$floShrinkMarker = '__MARKER__'
$floShrinkStatePath = '__STATE__'
$floShrinkLockAware = __LOCKAWARE__
function Write-FloMachineJson([string]$path, $value) {
  $staged = $path + '.' + [guid]::NewGuid().ToString('N') + '.tmp'
  $acl = [Security.AccessControl.FileSecurity]::new()
  $acl.SetAccessRuleProtection($true,$false)
  $admins = [Security.Principal.SecurityIdentifier]::new('S-1-5-32-544')
  $acl.SetOwner($admins)
  foreach ($sid in @('S-1-5-18','S-1-5-32-544')) {
    $acl.AddAccessRule([Security.AccessControl.FileSystemAccessRule]::new([Security.Principal.SecurityIdentifier]::new($sid),[Security.AccessControl.FileSystemRights]::FullControl,[Security.AccessControl.AccessControlType]::Allow))
  }
  $acl.AddAccessRule([Security.AccessControl.FileSystemAccessRule]::new([Security.Principal.SecurityIdentifier]::new('S-1-5-32-545'),[Security.AccessControl.FileSystemRights]::ReadAndExecute,[Security.AccessControl.AccessControlType]::Allow))
  try {
    $stream = [IO.FileStream]::new($staged,[IO.FileMode]::CreateNew,[Security.AccessControl.FileSystemRights]::Write,[IO.FileShare]::Read,4096,[IO.FileOptions]::None,$acl)
    try {
      # Windows PowerShell 5 otherwise reads a BOM-less JSON file as the local ANSI code page.
      $encoding = [Text.UTF8Encoding]::new($true)
      $preamble = $encoding.GetPreamble(); $stream.Write($preamble,0,$preamble.Length)
      $bytes = $encoding.GetBytes(($value | ConvertTo-Json -Depth 12)); $stream.Write($bytes,0,$bytes.Length); $stream.Flush($true)
    } finally { $stream.Dispose() }
    Move-Item -LiteralPath $staged -Destination $path -Force -ErrorAction Stop
  } finally { if ([IO.File]::Exists($staged)) { [IO.File]::Delete($staged) } }
}
function Get-FloShrinkJson([string]$path) {
  try {
    if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { return $null }
    return (Get-Content -LiteralPath $path -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop)
  } catch { return $null }
}
function New-FloShrinkRecord([int]$attempts, [string]$outcome, [string]$message, [long]$before, [long]$after, [bool]$gaveUp, [bool]$finished) {
  $unix = [DateTimeOffset]::UtcNow.ToUnixTimeSeconds()
  $done = 0; if ($finished) { $done = $unix }
  return [ordered]@{ version = 1; attempts = $attempts; outcome = $outcome; message = $message; lastAttemptUnix = $unix; finishedUnix = $done; beforeBytes = $before; afterBytes = $after; gaveUp = $gaveUp }
}
function Save-FloShrinkState($record) {
  try { Write-FloMachineJson $floShrinkStatePath $record; return $true }
  catch { L ('shrink: the state file could not be written: ' + $_.Exception.Message); return $false }
}
function Remove-FloShrinkMarker {
  try { Remove-Item -LiteralPath $floShrinkMarker -Force -ErrorAction Stop; return $true }
  catch { L ('shrink: the request file could not be removed: ' + $_.Exception.Message); return $false }
}
function Get-FloShrinkCaller {
  # The Windows task scheduler (svchost) starts the boot and sign-in runs. A repair run, a person or the watchdog start it from another program.
  try {
    $me = Get-CimInstance -ClassName Win32_Process -Filter ('ProcessId=' + $PID) -ErrorAction Stop
    $parent = Get-Process -Id ([int]$me.ParentProcessId) -ErrorAction Stop
    return [string]$parent.ProcessName
  } catch { return 'unknown' }
}
function Get-FloImageAttachedState {
  try { $di = Get-DiskImage -ImagePath $vhdx -ErrorAction Stop; if ($di.Attached) { return 'yes' } else { return 'no' } }
  catch {
    try { if (([string](Invoke-FloFindAttached $vhdx)).Length -gt 0) { return 'yes' } else { return 'no' } } catch { return 'unknown' }
  }
}
function Wait-FloImageDetached {
  # The shrink attaches the image read-only for a while. Q: must never be lettered on that read-only attach, so the normal attach waits until it is gone.
  for ($w = 0; $w -lt 40; $w++) {
    if ((Get-FloImageAttachedState) -eq 'no') { return $true }
    Start-Sleep -Seconds 1
  }
  try { Dismount-DiskImage -ImagePath $vhdx -ErrorAction Stop | Out-Null; L 'shrink: the image was still attached and was detached with Dismount-DiskImage' }
  catch { L ('shrink: the image could not be detached with Dismount-DiskImage: ' + $_.Exception.Message) }
  for ($w = 0; $w -lt 10; $w++) {
    if ((Get-FloImageAttachedState) -eq 'no') { return $true }
    Start-Sleep -Seconds 1
  }
  return $false
}
function Invoke-FloCompactChildProcess([int]$killAfterSeconds) {
  $self = $PSCommandPath
  if ([string]::IsNullOrWhiteSpace($self)) { $self = '__MOUNTSCRIPT__' }
  if (-not (Test-Path -LiteralPath $self -PathType Leaf)) { return [pscustomobject]@{ ExitCode = -1; TimedOut = $false; Error = 'the mount script file was not found, so the shrink child could not start' } }
  $proc = $null
  try {
    $psi = New-Object System.Diagnostics.ProcessStartInfo
    $psi.FileName = Join-Path $env:SystemRoot 'System32\WindowsPowerShell\v1.0\powershell.exe'
    $psi.Arguments = '-NoProfile -NonInteractive -ExecutionPolicy Bypass -File ""' + $self + '""'
    $psi.UseShellExecute = $false
    $psi.CreateNoWindow = $true
    $psi.RedirectStandardOutput = $true
    $psi.RedirectStandardError = $true
    $psi.EnvironmentVariables['__CHILDVAR__'] = '1'
    $proc = [System.Diagnostics.Process]::Start($psi)
    $stdout = $proc.StandardOutput.ReadToEndAsync()
    $stderr = $proc.StandardError.ReadToEndAsync()
    if ($proc.WaitForExit($killAfterSeconds * 1000)) {
      [void]$proc.WaitForExit()
      return [pscustomobject]@{ ExitCode = $proc.ExitCode; TimedOut = $false; Error = '' }
    }
    try { $proc.Kill() } catch { }
    [void]$proc.WaitForExit(20000)
    return [pscustomobject]@{ ExitCode = -2; TimedOut = $true; Error = '' }
  } catch {
    return [pscustomobject]@{ ExitCode = -1; TimedOut = $false; Error = ('the shrink child could not run: ' + $_.Exception.Message) }
  } finally {
    if ($null -ne $proc) { try { $proc.Dispose() } catch { } }
  }
}
function Set-FloShrinkDeferred([int]$attempts, [long]$size, [string]$why) {
  # Not a failed try: something else holds the image (for example Fast Startup kept it attached). The request waits for a start with the disk detached.
  [void](Save-FloShrinkState (New-FloShrinkRecord $attempts 'deferred' $why $size $size $false $false))
  L ('shrink: ' + $why + ', so the Q: disk file was not touched. The request stays for a start with the disk detached. Q: is attached as usual')
}
function Complete-FloShrinkSuccess([long]$before, [long]$after) {
  [void](Remove-FloShrinkMarker)
  [void](Save-FloShrinkState (New-FloShrinkRecord 0 'compacted' '' $before $after $false $true))
  L ('shrink: done. The Q: disk file went from ' + $before + ' to ' + $after + ' bytes. Q: is attached next')
}
function Complete-FloShrinkFailure([int]$attempt, [string]$outcome, [string]$message, [long]$before, [long]$after) {
  if ($attempt -ge __MAXATTEMPTS__) {
    $removed = Remove-FloShrinkMarker
    $kept = $attempt; if ($removed) { $kept = 0 }
    [void](Save-FloShrinkState (New-FloShrinkRecord $kept $outcome $message $before $after $true $false))
    L ('shrink: gave up after ' + $attempt + ' tries (' + $outcome + ': ' + $message + '). Q: is attached as usual')
  } else {
    [void](Save-FloShrinkState (New-FloShrinkRecord $attempt $outcome $message $before $after $false $false))
    L ('shrink: try ' + $attempt + ' of __MAXATTEMPTS__ did not make the file smaller (' + $outcome + ': ' + $message + '). The request stays for one more try at a later start. Q: is attached as usual')
  }
}
function Invoke-FloShrinkStep {
  # Runs inside the mount mutex, before Q: is attached read/write. It never throws, never exits and never touches Q:.
  $attempt = 0; $before = [long]0
  try {
    if (-not (Test-Path -LiteralPath $floShrinkMarker -PathType Leaf)) { return }
    $nowUtc = [DateTime]::UtcNow
    $markerItem = Get-Item -LiteralPath $floShrinkMarker -ErrorAction Stop
    $state = Get-FloShrinkJson $floShrinkStatePath
    $attempts = 0; $lastAttempt = [long]0
    if ($null -ne $state) {
      try { $attempts = [int]$state.attempts } catch { $attempts = 0 }
      try { $lastAttempt = [long]$state.lastAttemptUnix } catch { $lastAttempt = 0 }
    }
    if (($nowUtc - $markerItem.CreationTimeUtc) -gt [TimeSpan]::FromDays(__MAXAGEDAYS__)) {
      $removed = Remove-FloShrinkMarker
      if ($removed) { [void](Save-FloShrinkState (New-FloShrinkRecord 0 'expired' 'the request was older than __MAXAGEDAYS__ days' 0 0 $false $false)) }
      L 'shrink: the request was older than __MAXAGEDAYS__ days and was dropped'
      return
    }
    if ($RepairSystemLetter) { L 'shrink: not started during a manual system-letter repair. The request stays'; return }
    $caller = Get-FloShrinkCaller
    if ($caller -ne 'svchost' -and $caller -ne 'taskeng') { L ('shrink: not started, this run was not started by the Windows task scheduler (started by ' + $caller + '). The request stays'); return }
    $sinceLastTry = [DateTimeOffset]::UtcNow.ToUnixTimeSeconds() - $lastAttempt
    if ($lastAttempt -gt 0 -and $sinceLastTry -ge 0 -and $sinceLastTry -lt (__RETRYGAPMIN__ * 60)) { L 'shrink: the last try was minutes ago, so this run does not start another'; return }
    if ($attempts -ge __MAXATTEMPTS__) {
      $removed = Remove-FloShrinkMarker
      if ($removed) { [void](Save-FloShrinkState (New-FloShrinkRecord 0 'gave-up' 'the request had already been tried the most times' 0 0 $true $false)) }
      L 'shrink: the request had already been tried the most times and was dropped'
      return
    }
    $attempt = $attempts + 1
    $before = [long](Get-Item -LiteralPath $vhdx -ErrorAction Stop).Length
    if ($floShrinkLockAware) { Complete-FloShrinkFailure $attempt 'lock' 'the Q: drive lock is switched on, so the file is not compacted' $before $before; return }
    if ((Get-FloImageAttachedState) -eq 'yes') { Set-FloShrinkDeferred $attempts $before 'the Q: disk file is already attached'; return }
    if (-not (Save-FloShrinkState (New-FloShrinkRecord $attempt 'running' 'started' $before 0 $false $false))) { L 'shrink: the Q: disk file is left as it is because the try could not be recorded. The request stays'; return }
    L ('SUMMARY: Q recovery in progress: Windows is making the Q: disk file smaller first (try ' + $attempt + ' of __MAXATTEMPTS__, at most __KILLMINUTES__ minutes)')
    L ('shrink: try ' + $attempt + ' of __MAXATTEMPTS__ starting. The Q: disk file is ' + $before + ' bytes')
    $run = Invoke-FloCompactChildProcess __KILLSECONDS__
    $exitCode = [int]$run.ExitCode
    if ($run.TimedOut) { L 'shrink: the shrink child did not end in time and was stopped' }
    elseif (-not [string]::IsNullOrEmpty([string]$run.Error)) { L ('shrink: ' + [string]$run.Error) }
    else { L ('shrink: the shrink child ended with exit code ' + $exitCode) }
    if ($run.TimedOut -or $exitCode -ne __EXITATTACHED__) {
      if (-not (Wait-FloImageDetached)) { L 'shrink: the image could not be confirmed detached. Q: is attached next' }
    }
    $after = $before
    try { $after = [long](Get-Item -LiteralPath $vhdx -ErrorAction Stop).Length } catch { }
    if (-not $run.TimedOut -and $exitCode -eq __EXITOK__) { Complete-FloShrinkSuccess $before $after; return }
    if (-not $run.TimedOut -and $exitCode -eq __EXITATTACHED__) { Set-FloShrinkDeferred $attempts $before 'another program attached the Q: disk file first'; return }
    $outcome = 'error'; $message = 'the shrink child ended with exit code ' + $exitCode
    if ($run.TimedOut -or $exitCode -eq __EXITTIMEOUT__) { $outcome = 'timeout'; $message = 'the time limit was reached' }
    elseif ($exitCode -eq __EXITNOTSAFE__) { $outcome = 'not-safe'; $message = 'the disk was not safe to compact (see the lines above)' }
    elseif ($exitCode -eq __EXITLEFT__) { $outcome = 'left-attached'; $message = 'the image could not be confirmed detached after the compaction' }
    Complete-FloShrinkFailure $attempt $outcome $message $before $after
  } catch {
    $problem = $_.Exception.Message
    L ('shrink: stopped by an unexpected error: ' + $problem + '. Q: is attached as usual')
    # a try that had started counts, so a request that keeps failing cannot repeat for ever
    if ($attempt -gt 0) { try { Complete-FloShrinkFailure $attempt 'error' ('unexpected error: ' + $problem) $before $before } catch { } }
  }
}
function Invoke-FloCompactChild {
  # Runs only in the child process of the shrink step. Exit codes are those of FloDriveVhdCompactor.
  $code = __EXITERROR__
  try {
    Initialize-FloDirectAttach
    $result = [Syderio.Shared.FloDriveVhdCompactor]::Compact($vhdx, __COMPACTSECONDS__, __GRACESECONDS__, $log)
    $code = [int]$result.ExitCode
  } catch {
    $inner = $_.Exception; if ($inner.InnerException) { $inner = $inner.InnerException }
    L ('shrink: the shrink child failed: ' + $inner.Message)
  }
  exit $code
}
if ($env:__CHILDVAR__ -eq '1') { Invoke-FloCompactChild }";

        // Each token is filled by plain string replacement, so the script sees literal values; for
        // example `if ($attempt -ge __MAXATTEMPTS__)` becomes `if ($attempt -ge 2)`, and
        // __LOCKAWARE__ becomes the PowerShell constant $true or $false. The exit codes 0 and 21
        // to 25 must match what FloDriveVhdCompactor returns, because the parent maps them to the
        // compacted, deferred, not-safe, timeout and left-attached outcomes. Code 24 is the
        // child's default when Compact throws, while -1 (no start) and -2 (killed) fall through to
        // 'error' or 'timeout'.
        return ShrinkFunctions
            .Replace("__MARKER__", FloShrinkRequestPath)
            .Replace("__STATE__", FloShrinkStatePath)
            .Replace("__LOCKAWARE__", qdriveLockAware ? "$true" : "$false")
            .Replace("__CHILDVAR__", FloShrinkChildVariable)
            .Replace("__MOUNTSCRIPT__", FloMountScriptPath)
            .Replace("__MAXATTEMPTS__", 2.ToString())
            .Replace("__MAXAGEDAYS__", 30.ToString())
            .Replace("__RETRYGAPMIN__", 30.ToString())
            .Replace("__KILLSECONDS__", ShrinkChildKillSeconds.ToString())
            .Replace("__KILLMINUTES__", 8.ToString())
            .Replace("__COMPACTSECONDS__", ShrinkCompactSeconds.ToString())
            .Replace("__GRACESECONDS__", 30.ToString())
            .Replace("__EXITOK__", 0.ToString())
            .Replace("__EXITATTACHED__", 21.ToString())
            .Replace("__EXITNOTSAFE__", 22.ToString())
            .Replace("__EXITTIMEOUT__", 23.ToString())
            .Replace("__EXITERROR__", 24.ToString())
            .Replace("__EXITLEFT__", 25.ToString());
    }

    /// <summary>
    /// letter is inserted into the background job text, which runs Optimize-Volume -ReTrim on that
    /// one drive letter; the fragment also needs L from the host watchdog script.
    /// </summary>
    internal static string BuildReTrimFunctions(char letter)
    {
        // The request file is deleted before the job starts, so one request gives at most one
        // start even if starting fails. The job is a single-quoted here-string, so the watchdog
        // does not expand its $ variables. Its Base64 of UTF-16LE bytes is the form
        // -EncodedCommand expects, which avoids quoting it on the command line. Inside, WaitOne(0)
        // takes the global mutex without waiting, and an abandoned mutex counts as owned; a
        // request that arrives while a ReTrim runs logs a skip and exits 0.
        const string ReTrimFunctions = @"$retrimRequest = '__REQUEST__'
function Start-FloReTrimJob([string]$encoded) {
  # A hidden background PowerShell that only runs the ReTrim job. It is started with the .NET process API, as the watchdog starts nothing else.
  $psi = New-Object System.Diagnostics.ProcessStartInfo
  $psi.FileName = Join-Path $env:SystemRoot 'System32\WindowsPowerShell\v1.0\powershell.exe'
  $psi.Arguments = '-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand ' + $encoded
  $psi.UseShellExecute = $false
  $psi.CreateNoWindow = $true
  $proc = [System.Diagnostics.Process]::Start($psi)
  if ($null -ne $proc) { $proc.Dispose() }
}
function Invoke-FloReTrimRequest {
  try {
    if (-not (Test-Path -LiteralPath $retrimRequest -PathType Leaf)) { return }
    Remove-Item -LiteralPath $retrimRequest -Force -ErrorAction Stop
    $job = @'
$ErrorActionPreference = 'Stop'
$log = 'C:\ProgramData\Syderio\flodrive-mount.log'
function L($m) { try { Add-Content -LiteralPath $log -Value ((Get-Date -Format o) + '  retrim  ' + $m) } catch { } }
$created = $false
$mutex = [Threading.Mutex]::new($false, 'Global\Syderio.FloDriveReTrim', [ref]$created)
$owns = $false
try { $owns = $mutex.WaitOne(0) } catch [Threading.AbandonedMutexException] { $owns = $true }
if (-not $owns) { L 'a ReTrim of __LETTER__: is already running, so this one was skipped'; $mutex.Dispose(); exit 0 }
try {
  L 'ReTrim of __LETTER__: started (Optimize-Volume -ReTrim only, no defragmentation)'
  Optimize-Volume -DriveLetter '__LETTER__' -ReTrim -ErrorAction Stop | Out-Null
  L 'ReTrim of __LETTER__: finished'
} catch { L ('ReTrim of __LETTER__: failed: ' + $_.Exception.Message) }
finally { try { $mutex.ReleaseMutex() } catch { }; $mutex.Dispose() }
'@
    $encoded = [Convert]::ToBase64String([Text.Encoding]::Unicode.GetBytes($job))
    Start-FloReTrimJob $encoded
    L 'accepted the desktop ReTrim request; Optimize-Volume -ReTrim was started in the background'
  } catch { L ('ReTrim request failed: ' + $_.Exception.Message) }
}";

        // __LETTER__ appears only inside the here-string, so the letter is fixed before the job is
        // Base64-encoded; __REQUEST__ sets the path that each call of Invoke-FloReTrimRequest
        // checks.
        return ReTrimFunctions
            .Replace("__REQUEST__", FloReTrimRequestPath)
            .Replace("__LETTER__", letter.ToString());
    }

    /// <summary>
    /// The three functions chain: Get-FloDataPartition calls Get-FloImageDisk, which calls
    /// Get-FloImageDiskNumber, and every check throws instead of choosing, so callers get exactly
    /// one partition or an exception. A DevicePath of \\.\PhysicalDrive3 yields 3, anything after
    /// the digits fails the regex, and a number too large for int fails TryParse, where
    /// NumberStyles.None also rejects signs and spaces. A disk flagged boot or system is refused,
    /// boot or system partitions are skipped, and the label must be FloDrive or Flo in any letter
    /// case.
    /// </summary>
    internal static string BuildStorageIdentityFunctions()
    {
        // The image disk is resolved from Get-DiskImage.DevicePath. The data partition is the
        // unique non-system, non-boot Basic Data GPT partition with an NTFS FloDrive/Flo volume.
        return @"function Get-FloImageDiskNumber($image) {
  if ($null -eq $image -or @($image).Count -ne 1) {
    throw 'FloDrive image metadata is missing or ambiguous.'
  }

  $attachedProperty = $image.PSObject.Properties['Attached']
  if ($null -eq $attachedProperty -or $attachedProperty.Value -isnot [bool] -or -not $attachedProperty.Value) {
    throw 'The FloDrive image is not confirmed as attached.'
  }

  $devicePathProperty = $image.PSObject.Properties['DevicePath']
  if ($null -eq $devicePathProperty -or $devicePathProperty.Value -isnot [string]) {
    throw 'The attached FloDrive image has no valid physical-disk path.'
  }

  $devicePath = $devicePathProperty.Value
  if ([string]::IsNullOrWhiteSpace($devicePath)) {
    throw 'The attached FloDrive image has an empty physical-disk path.'
  }

  $match = [regex]::Match($devicePath, '^\\\\\.\\PhysicalDrive([0-9]+)$', [Text.RegularExpressions.RegexOptions]::CultureInvariant)
  if (-not $match.Success) {
    throw ('The attached FloDrive image has a malformed physical-disk path: ' + $devicePath)
  }

  $diskNumber = 0
  if (-not [int]::TryParse($match.Groups[1].Value, [Globalization.NumberStyles]::None, [Globalization.CultureInfo]::InvariantCulture, [ref]$diskNumber)) {
    throw 'The FloDrive physical-disk number is outside the supported range.'
  }

  return $diskNumber
}

function Get-FloImageDisk($image) {
  $diskNumber = Get-FloImageDiskNumber $image
  $disks = @(Get-Disk -Number $diskNumber -ErrorAction Stop)
  if ($disks.Count -ne 1) {
    throw ('Windows did not return exactly one disk for PhysicalDrive' + $diskNumber + '.')
  }

  $disk = $disks[0]
  foreach ($name in @('Number','IsBoot','IsSystem','PartitionStyle')) {
    if ($null -eq $disk.PSObject.Properties[$name]) {
      throw ('Disk metadata is missing required property ' + $name + '.')
    }
  }

  $actualNumber = 0
  if (-not [int]::TryParse([string]$disk.Number, [Globalization.NumberStyles]::Integer, [Globalization.CultureInfo]::InvariantCulture, [ref]$actualNumber) -or $actualNumber -ne $diskNumber) {
    throw 'Windows returned a disk whose number does not match the attached image.'
  }
  if ($disk.IsBoot -isnot [bool] -or $disk.IsSystem -isnot [bool]) {
    throw 'Windows did not provide trustworthy boot and system flags for the image disk.'
  }
  if ($disk.IsBoot -or $disk.IsSystem) {
    throw 'The attached image resolved to a Windows boot or system disk.'
  }
  if ([string]$disk.PartitionStyle -cne 'GPT') {
    throw 'The FloDrive image disk is not confirmed as GPT.'
  }

  return $disk
}

function Get-FloDataPartition($image) {
  $disk = Get-FloImageDisk $image
  $partitions = @(Get-Partition -DiskNumber $disk.Number -ErrorAction Stop)
  $basicDataType = [guid]'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'
  $basicDataPartitions = @()

  foreach ($partition in $partitions) {
    foreach ($name in @('GptType','IsBoot','IsSystem')) {
      if ($null -eq $partition.PSObject.Properties[$name]) {
        throw ('Partition metadata is missing required property ' + $name + '.')
      }
    }
    if ($partition.IsBoot -isnot [bool] -or $partition.IsSystem -isnot [bool]) {
      throw 'Windows did not provide trustworthy boot and system flags for a partition.'
    }
    if ($partition.IsBoot -or $partition.IsSystem) {
      continue
    }
    $partitionType = [guid]::Empty
    if ([guid]::TryParse([string]$partition.GptType, [ref]$partitionType) -and $partitionType -eq $basicDataType) {
      $basicDataPartitions += $partition
    }
  }

  if ($basicDataPartitions.Count -ne 1) {
    throw 'The FloDrive image does not contain exactly one safe Basic Data GPT partition.'
  }

  $dataPartition = $basicDataPartitions[0]
  $volumes = @(Get-Volume -Partition $dataPartition -ErrorAction Stop)
  if ($volumes.Count -ne 1) {
    throw 'The FloDrive data partition does not resolve to exactly one volume.'
  }

  $volume = $volumes[0]
  foreach ($name in @('FileSystem','FileSystemLabel')) {
    if ($null -eq $volume.PSObject.Properties[$name]) {
      throw ('Volume metadata is missing required property ' + $name + '.')
    }
  }
  if ([string]$volume.FileSystem -ine 'NTFS') {
    throw 'The FloDrive data volume is not NTFS.'
  }
  $label = [string]$volume.FileSystemLabel
  if ($label -ine 'FloDrive' -and $label -ine 'Flo') {
    throw 'The NTFS volume does not have the FloDrive or legacy Flo label.'
  }

  return $dataPartition
}";
    }

    /// <summary>
    /// Watchdog fragment: restores a missing mount script from its backup copy, re-creates the
    /// FloDriveMount ONSTART task if it is missing, and adds an ONLOGON trigger when the task
    /// has none.
    /// </summary>
    internal static string BuildWatchdogMountTaskRepair()
    {
        // Lines: backup restore, then the task existence/ONLOGON check.
        var lines = new[]
        {
            "try {",
            "  $mountBak = '" + FloMountScriptBackupPath.Replace("'", "''") + "'",
            "  if ((-not (Test-Path -LiteralPath $mount)) -and (Test-Path -LiteralPath $mountBak)) {",
            "    Copy-Item -LiteralPath $mountBak -Destination $mount -Force",
            "    & icacls $mount /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(RX)' | Out-Null",
            "    L 'FloDriveMount script restored from its backup copy'",
            "  }",
            "  if (Test-Path -LiteralPath $mount) {",
            "    $mountTask = Get-ScheduledTask -TaskPath '\\' -TaskName 'FloDriveMount' -ErrorAction SilentlyContinue",
            "    if ($null -eq $mountTask) {",
            "      $mountAction = 'powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"' + $mount + '\"'",
            "      $mountOutput = & schtasks.exe /Create /F /TN 'FloDriveMount' /SC ONSTART /RU SYSTEM /RL HIGHEST /TR $mountAction 2>&1",
            "      if ($LASTEXITCODE -eq 0) {",
            "        try { Set-ScheduledTask -TaskName 'FloDriveMount' -Settings (New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable) | Out-Null } catch { }",
            "        L 'FloDriveMount task was missing; the watchdog re-created it'",
            "      } else { L ('FloDriveMount task re-create failed: ' + ($mountOutput -join ' | ')) }",
            "      $mountTask = Get-ScheduledTask -TaskPath '\\' -TaskName 'FloDriveMount' -ErrorAction SilentlyContinue",
            "    }",
            "    if ($null -ne $mountTask -and @($mountTask.Triggers | Where-Object { $_.CimClass.CimClassName -eq 'MSFT_TaskLogonTrigger' }).Count -eq 0) {",
            "      Set-ScheduledTask -TaskName 'FloDriveMount' -Trigger (@($mountTask.Triggers) + (New-ScheduledTaskTrigger -AtLogOn)) | Out-Null",
            "      L 'FloDriveMount ONLOGON trigger added (belt-and-braces alongside ONSTART)'",
            "    }",
            "  }",
            "} catch { L ('FloDriveMount task check failed: ' + $_.Exception.Message) }",
        };
        // The lines are joined with CRLF into a fragment for the watchdog, which must already
        // define $mount and L. The backup path sits in a single-quoted PowerShell literal, so each
        // apostrophe is doubled. The fragment copies the backup over a missing script and resets
        // its ACL, then re-creates the FloDriveMount ONSTART task as SYSTEM when it is absent and
        // reads it again. It appends an at-logon trigger to the existing triggers when none
        // exists, and any error is caught and logged so the watchdog carries on.
        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Overwrites the existing boot-mount and watchdog script files and their backups with the
    /// current template when their content differs. Files that do not exist are left alone, and
    /// a write the ACL blocks is logged and skipped.
    /// </summary>
    public static void EnsureFloDriveScriptsCurrent()
    {
        // One try wraps the whole refresh, so a failure while loading the machine state or
        // building the templates only logs a warning and leaves the installed scripts as they
        // were.
        try
        {
            var state = FloDriveMachineState.Load();
            // Nothing is refreshed without saved state or outside VHD mode, since both templates
            // are built from that state's letter and image path.
            if (state is null || !state.IsVhdMode)
            {
                return;
            }
            // The mount text is built once and passed to both the script and its backup, so both
            // receive the same text.
            var mount = BuildMountScriptContent(state.Letter, state.VhdPath, QDriveLockScriptsAware());
            // Each TryRefreshExistingScript call catches its own errors, so a blocked file still
            // lets the remaining files be checked.
            TryRefreshExistingScript(FloMountScriptPath, mount);
            TryRefreshExistingScript(FloMountScriptBackupPath, mount);
            // QDriveLockScriptsAware is called again here, so the watchdog text uses the value
            // read at this moment.
            var watch = BuildWatchdogScriptContent(state.Letter, state.VhdPath, QDriveLockScriptsAware());
            TryRefreshExistingScript(FloWatchdogScriptPath, watch);
            TryRefreshExistingScript(FloWatchdogScriptBackupPath, watch);
        }
        catch (System.Exception ex)
        {
            // Reached only by failures outside the per-file helper, such as in Load or the
            // template builders; no file is written after the point of failure.
            Logger.Warn($"Could not refresh Flo drive mount/watchdog scripts (keeps old content until next repair): {ex.Message}");
        }
    }

    /// <summary>
    /// Refreshes only files that already exist and whose text differs from want, so it never
    /// creates a script that is not already on disk.
    /// </summary>
    private static void TryRefreshExistingScript(string path, string want)
    {
        try
        {
            // A missing file stays missing; creating it is outside this method.
            if (!File.Exists(path))
            {
                return;
            }
            // Compares the full text ordinally; an equal file is not rewritten, so an up-to-date
            // file under a restrictive ACL causes no write attempt and no warning.
            if (string.Equals(File.ReadAllText(path), want, StringComparison.Ordinal))
            {
                return;
            }
            // Replaces the whole text; a write denied by the file's permissions throws and is
            // handled below.
            File.WriteAllText(path, want);
        }
        catch (System.Exception ex)
        {
            // Any exception lands here, including a read failure before the comparison, and the
            // caller still goes on to the next file.
            Logger.Warn($"Could not refresh {Path.GetFileName(path)} from a non-elevated launch (ACL likely blocks it): {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike TryRefreshExistingScript, this writes without comparing and creates the file if it
    /// does not exist, logging a failure instead of throwing.
    /// </summary>
    private static void TryWriteScriptBackup(string backupPath, string content)
    {
        try
        {
            File.WriteAllText(backupPath, content);
        }
        catch (System.Exception ex)
        {
            // The full backup path is logged, not just its file name.
            Logger.Warn($"Could not refresh script backup {backupPath}: {ex.Message}");
        }
    }
}

/*
 * Builds the watchdog PowerShell script and handles VHDX setup, repair and rollback for the
 * FloDrive letter. BuildWatchdogScriptContent produces a script that works under a global recovery
 * mutex. It probes the letter against the machine state file and, only when the drive is not
 * healthy, pauses the sync client, runs the protected mount script and probes again before
 * resuming. CreateOrRepairFloVhd refuses a letter held by another volume or an explicit folder
 * mapping, stages the mount and watchdog scripts in a temp folder, and runs BuildCreateVhdScript's
 * output elevated through RunElevatedScriptBody. RollbackToSubst runs an elevated rollback script
 * and then checks the live and after-restart mappings itself. GetFixedDriveOptions and
 * FindExistingFloVhds list fixed drives other than the FloDrive letter, either to offer locations
 * or to find existing images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Drawing.Imaging;

using Syderio.Modules.FloSync.Services;

using Syderio.Modules.FloDrive.Submodules.SubstServe.Embedded;

using Syderio.Modules.FloDrive.Submodules.SubstServe.Services;

namespace Syderio.Modules.FloDrive.Services
{
    public static partial class FloDriveDriveMapper
    {
        /// <summary>
        /// Returns the full watchdog script text for one letter and VHDX path. Every embedded path
        /// is written as a PowerShell single-quoted literal, so each single quote is doubled:
        /// C:\It's\x.vhdx becomes 'C:\It''s\x.vhdx'. The letter is inserted unescaped.
        /// </summary>
        internal static string BuildWatchdogScriptContent(char letter, string vhdPath, bool qdriveLockAware)
        {
            // The line array goes to QDriveLockScriptWeaving.Watchdog with the flag, letter and
            // path, and the lines it returns are joined with CRLF. Script exits: 0 for healthy or
            // an explicit alias, 3 when the state file does not match, 10 when the recovery mutex
            // is busy, 9 when the probe stays uncertain, 2 when the mount script is missing, 8
            // when the owner or marker fails, 7 when the client won't stop, 12 when the post-mount
            // probe is not healthy, 11 for an unexpected error. Any other value is the mount
            // script's own exit code. WaitOne(0) never blocks, an abandoned mutex counts as owned,
            // and the finally block releases the mutex only when it is owned.
            return string.Join("\r\n", Syderio.Modules.FloDrive.Services.QDriveLock.QDriveLockScriptWeaving.Watchdog(qdriveLockAware, letter, vhdPath, new[]
            {
"param([switch]$RepairSystemLetter)",
WindowsPathGuard,
"$ErrorActionPreference = 'Stop'",
$"$letter = '{letter}'",
"$vhdx = '" + vhdPath.Replace("'", "''") + "'",
"$mount = '" + FloMountScriptPath.Replace("'", "''") + "'",
"$request = '" + FloMountRequestPath.Replace("'", "''") + "'",
"$marker = '" + FloWatchdogPauseStatePath.Replace("'", "''") + "'",
"$diagnostics = '" + FloWatchdogDiagnosticsPath.Replace("'", "''") + "'",
"$diagnosticState = Join-Path $diagnostics 'last-state.json'",
$"$diagnosticShared = '{char.ToUpperInvariant(letter)}:\\General\\SydeRio\\Drive Health Reports\\History\\Watchdog'",
"$log = 'C:\\ProgramData\\Syderio\\flodrive-mount.log'",
"function L($m) { try { Add-Content -LiteralPath $log -Value ((Get-Date -Format o) + '  watchdog  ' + $m) } catch { } }",
BuildCoordinationMutexFunctions(),
"$recoveryMutex = Open-FloCoordinationMutex 'Global\\Syderio.FloDriveRecovery'",
"$ownsRecoveryMutex = $false",
"try { $ownsRecoveryMutex = $recoveryMutex.WaitOne(0) } catch [Threading.AbandonedMutexException] { $ownsRecoveryMutex = $true }",
"if (-not $ownsRecoveryMutex) { L 'recovery already in progress'; $recoveryMutex.Dispose(); exit 10 }",
"try {",
BuildStorageIdentityFunctions(),
BuildDirectAttachFunctions(),
BuildWatchdogDiagnosticFunctions(),
BuildProtectedPauseWriter(),
BuildProtectedStateWriter(),
BuildReTrimFunctions(letter),
"function Ensure-FloDriveVolumeSerialPersisted {",
"  try {",
"    $statePath = 'C:\\ProgramData\\Syderio\\flodrive.json'",
"    if (-not (Test-Path -LiteralPath $statePath)) { return }",
"    $state = Get-Content -LiteralPath $statePath -Raw | ConvertFrom-Json",
"    if ($state.PSObject.Properties['volumeSerial'] -and -not [string]::IsNullOrWhiteSpace([string]$state.volumeSerial)) { return }",
"    $disk = Get-CimInstance -ClassName Win32_LogicalDisk -Filter (\"DeviceID='\" + $letter + \":'\") -ErrorAction Stop",
"    if (-not $disk -or [string]::IsNullOrWhiteSpace([string]$disk.VolumeSerialNumber)) { return }",
"    if ($state.PSObject.Properties['volumeSerial']) { $state.volumeSerial = [string]$disk.VolumeSerialNumber } else { $state | Add-Member -NotePropertyName volumeSerial -NotePropertyValue ([string]$disk.VolumeSerialNumber) -Force }",
"    Write-FloProtectedState $state",
"    L ('volume serial persisted for deterministic identity checks: ' + $disk.VolumeSerialNumber)",
"  } catch { }",
"}",
// Checks whether Q is already claimed by an explicit alias (live subst or a
// persistent DOS Devices entry) so the watchdog stands down.
"function Has-ExplicitQAlias {",
"  # Item A (2026-08-05 resume hardening) -- same classify-and-clear rule as the mount",
"  # script: only a claim whose target folder no longer exists is ever cleared.",
"  $target = $null",
"  $prefix = $letter + ':\\: =>'",
"  $substLines = @(& subst.exe 2>$null)",
"  $liveLine = $substLines | Where-Object { $_.TrimStart().StartsWith($prefix, [StringComparison]::OrdinalIgnoreCase) } | Select-Object -First 1",
"  if ($liveLine -and $liveLine -match '=>\\s*(.+)$') { $target = $Matches[1].Trim() }",
"  $dos = 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\DOS Devices'",
"  if (-not $target) {",
"    $item = Get-ItemProperty -LiteralPath $dos -Name ($letter + ':') -ErrorAction SilentlyContinue",
"    if ($item) {",
"      $property = $item.PSObject.Properties[$letter + ':']",
"      if ($property -and -not [string]::IsNullOrWhiteSpace([string]$property.Value)) {",
"        $target = [string]$property.Value",
"        if ($target.StartsWith('\\??\\')) { $target = $target.Substring(4) }",
"      }",
"    }",
"  }",
"  return (-not [string]::IsNullOrWhiteSpace([string]$target))",
"}",
"function Get-FloDriveState {",
"  try { if (-not (Test-Path -LiteralPath 'C:\\ProgramData\\Syderio\\flodrive.json')) { return $null }; return (Get-Content -LiteralPath 'C:\\ProgramData\\Syderio\\flodrive.json' -Raw -ErrorAction Stop | ConvertFrom-Json) } catch { L ('machine state read failed: ' + $_.Exception.Message); return $null }",
"}",
"function Test-FloDriveStateMatchesScript {",
"  $state = Get-FloDriveState; if (-not $state -or [string]$state.mode -ne 'vhdx' -or [string]$state.letter -ne $letter) { L 'machine state does not describe the configured VHDX'; return $false }",
"  try { if ([IO.Path]::GetFullPath([string]$state.vhdPath) -ne [IO.Path]::GetFullPath($vhdx)) { L 'machine state VHDX path differs from protected watchdog script'; return $false } } catch { return $false }",
"  return $true",
"}",
"function Mark-PauseResumeReady {",
"  try { if (-not (Test-Path -LiteralPath $marker)) { return }; $m = Get-Content -LiteralPath $marker -Raw -ErrorAction Stop | ConvertFrom-Json; if ([string]$m.machine -ne $env:COMPUTERNAME -or [string]$m.vhdPath -ne $vhdx) { return }; if (-not $m.pausedSessions -or [bool]$m.resumeReady) { return }; $m | Add-Member -NotePropertyName resumeReady -NotePropertyValue $true -Force; Write-FloPauseMarker $m; L 'pause marker marked resume-ready after healthy protected probe' } catch { L ('could not mark pause marker resume-ready: ' + $_.Exception.Message) }",
"}",
"function Get-FloDriveProbe {",
"  if (-not (Test-FloDriveStateMatchesScript)) { return 'Foreign' }",
"  if (-not (Test-Path -LiteralPath $vhdx)) { return 'Missing' }",
"  try { $qClaims = @(Get-Partition -ErrorAction Stop | Where-Object { [string]$_.DriveLetter -eq $letter }) } catch { if (Test-FloAccessDeniedException $_.Exception) { return (Get-FloDriveProbeDirect) }; L ('Q partition query failed: ' + $_.Exception.Message); return 'Uncertain' }",
"  if ($qClaims.Count -eq 0) { return 'Missing' }",
"  if ($qClaims.Count -ne 1) { return 'Foreign' }",
"  try { $volume = Get-Volume -Partition $qClaims[0] -ErrorAction Stop }",
"  catch { if (Test-FloAccessDeniedException $_.Exception) { return (Get-FloDriveProbeDirect) }; L ('probe volume query failed: ' + $_.Exception.Message); return 'Uncertain' }",
"  $expectedShape = ($volume.FileSystem -eq 'NTFS' -and $volume.FileSystemLabel -eq 'FloDrive')",
"  try {",
"    $image = Get-DiskImage -ImagePath $vhdx -ErrorAction Stop",
"    $partition = Get-FloDataPartition $image",
"    if ($qClaims.Count -eq 1 -and $qClaims[0].DiskNumber -eq $partition.DiskNumber -and $qClaims[0].PartitionNumber -eq $partition.PartitionNumber -and $expectedShape) {",
"      $state = Get-FloDriveState; $expectedSerial = ([string]$state.volumeSerial).Trim()",
"      if ([string]::IsNullOrWhiteSpace($expectedSerial)) { L 'protected machine state has no volume serial'; return 'Foreign' }",
"      $live = Get-CimInstance -ClassName Win32_LogicalDisk -Filter (\"DeviceID='\" + $letter + \":'\") -ErrorAction Stop; if (-not $live -or -not [string]::Equals(([string]$live.VolumeSerialNumber).Trim(),$expectedSerial,[StringComparison]::OrdinalIgnoreCase)) { L 'Q volume serial differs from protected machine state'; return 'Foreign' }",
"      return 'Healthy'",
"    }",
"    return 'Foreign'",
"  } catch {",
"    if (Test-FloAccessDeniedException $_.Exception) { return (Get-FloDriveProbeDirect) }",
"    L ('probe disk-image query failed: ' + $_.Exception.Message)",
"    if ($expectedShape) { return 'Uncertain' }",
"    return 'Foreign'",
"  }",
"}",
// Finds running Resilio Sync processes by name. Used both to identify what to
// stop before remounting and to verify that they are gone.
"function Get-ResilioProcesses {",
"  $names = @('Resilio Sync', 'rslsync', 'btsync')",
"  return @(Get-Process -ErrorAction SilentlyContinue | Where-Object { $names -contains $_.ProcessName })",
"}",
// Brings back any Resilio SERVICE this watchdog stopped during the pause.
// Safe no-op when the pause only asked the desktop app to close. A failed
// start is logged.
"function Start-StoppedResilioServices {",
"  foreach ($s in @($script:stoppedServices)) { if ([string]::IsNullOrWhiteSpace([string]$s)) { continue }; try { Start-Service -Name $s -ErrorAction Stop; L ('started the Resilio service ' + $s + ' again') } catch { L ('could not start the Resilio service ' + $s + ' again: ' + $_.Exception.Message) } }",
"}",
BuildRetiredUpdateTaskRemoval(),
BuildWatchdogMountTaskRepair(),
BuildWatchdogDesktopUpdateRepair(),
"if (Has-ExplicitQAlias) { exit 0 }",
"if (-not (Test-FloDriveStateMatchesScript)) { L 'recovery refused before pause: protected machine state does not match this watchdog'; exit 3 }",
"if (Test-Path -LiteralPath $request) { Remove-Item -LiteralPath $request -Force -ErrorAction SilentlyContinue; L 'accepted the desktop protected mount request' }",
// Identity first: an attached Q volume must match this watchdog's protected
// machine state (serial) before it can be declared healthy. Get-FloDriveProbe
// re-checks that the state still describes THIS vhdx and letter.
// A healthy probe also honours a queued re-TRIM request.
"$probe = Get-FloDriveProbe",
"if ($probe -eq 'Healthy') { Invoke-FloReTrimRequest }",
"if ($probe -eq 'Healthy') { Write-DiagnosticEvent 'healthy' $probe 'watchdog confirmed a healthy Q probe' 0; Start-DiagnosticPublish; Ensure-FloDriveVolumeSerialPersisted; Mark-PauseResumeReady; exit 0 }",
// An access denial is not evidence that Q is broken. Re-check an uncertain
// probe twice more, 2 s apart, before giving up.
"for ($attempt = 1; $attempt -lt 3 -and $probe -eq 'Uncertain'; $attempt++) {",
"  Start-Sleep -Seconds 2",
"  $probe = Get-FloDriveProbe",
"  if ($probe -eq 'Healthy') { Write-DiagnosticEvent 'healthy' $probe 'watchdog confirmed a healthy Q probe after retry' 0; Start-DiagnosticPublish; Ensure-FloDriveVolumeSerialPersisted; Mark-PauseResumeReady; exit 0 }",
"}",
"if ($probe -eq 'Uncertain' -and -not $RepairSystemLetter) { L 'Windows could not confirm Q after three checks; Resilio and Q were left untouched'; Write-DiagnosticEvent 'uncertain' $probe 'Windows could not confirm Q after three checks' 9; exit 9 }",
"if ($probe -eq 'Uncertain' -and $RepairSystemLetter) { L 'manual system-letter repair will continue to protected mount inspection after Resilio is paused'; Write-DiagnosticEvent 'manual-repair-inspection' $probe 'bounded probe remained uncertain; protected storage inspection requested' 9 }",
"if ($probe -eq 'Missing') { Write-DiagnosticEvent 'missing' $probe 'Q or the configured FloDrive container was missing; recovery requested' 2 }",
"if ($probe -eq 'Foreign') { Write-DiagnosticEvent 'foreign' $probe 'Q was present but did not match the configured FloDrive image' 3 }",
// A missing mount script is recorded as a diagnostic event before exiting.
"if (-not (Test-Path -LiteralPath $mount)) { Write-DiagnosticEvent 'mount-script-missing' $probe 'protected mount script is missing' 2 }",
"if (-not (Test-Path -LiteralPath $mount)) { L 'protected mount script is missing'; exit 2 }",
// ---------------------------------------------------------------
// PAUSE-FIRST CONTRACT:
//   (1) PAUSE Resilio FULLY — every process — BEFORE touching Q;
//   (2) wait for the PROCESS to actually exit;
//   (3) ONLY THEN run the existing mount script to restore the drive;
//   (4) resume Resilio LAST — and only after the drive is verified healthy.
// ---------------------------------------------------------------
"$stoppedServices = @()",
"$running = @(Get-ResilioProcesses)",
"if ($running.Count -gt 0) {",
// Identify each running process's OWNER SID via WMI GetOwnerSid BEFORE
// stopping anything. Prefer the owning Windows service; otherwise ask the
// desktop app to close, and finally fall back to a forceful stop only if it
// won't respond.
"  function Get-OwnerSid($process) { try { $w = Get-CimInstance Win32_Process -Filter ('ProcessId=' + $process.Id) -ErrorAction Stop; $r = Invoke-CimMethod -InputObject $w -MethodName GetOwnerSid -ErrorAction Stop; if ($r.ReturnValue -eq 0) { return [string]$r.Sid } } catch { }; return $null }",
// Paused claims are keyed by session and owner SID; earlier claims for other
// sessions are kept alongside the current ones.
"  $oldSessions = @(); if (Test-Path -LiteralPath $marker) { try { $old = Get-Content -LiteralPath $marker -Raw | ConvertFrom-Json; $oldSessions = @($old.pausedSessions) } catch { } }",
"  $currentClaims = @(); foreach ($process in $running) { $sid = Get-OwnerSid $process; if ([string]::IsNullOrWhiteSpace($sid)) { L ('could not identify Resilio owner for process ' + $process.Id + '; refusing to claim a new pause'); Write-DiagnosticEvent 'pause-owner-unknown' $probe ('could not identify owner SID for process ' + $process.Id) 8; exit 8 }; $sessionId = [int]$process.SessionId; if (-not (@($currentClaims) | Where-Object { [int]$_.sessionId -eq $sessionId -and [string]$_.userSid -eq $sid })) { $currentClaims += [ordered]@{ sessionId=$sessionId; userSid=$sid; token=[guid]::NewGuid().ToString('D') } } }",
"  $pausedSessions = @($oldSessions | Where-Object { $claim = $_; -not (@($currentClaims) | Where-Object { [int]$_.sessionId -eq [int]$claim.sessionId -and [string]$_.userSid -eq [string]$claim.userSid }) }) + @($currentClaims)",
"  $sessionIds = @($pausedSessions | ForEach-Object { [int]$_.sessionId } | Sort-Object -Unique)",
// Write the pause marker BEFORE stopping Resilio, so a watchdog killed mid-pause
// still leaves something to inspect.
"  $markerFolder = Split-Path -Parent $marker",
"  New-Item -ItemType Directory -Path $markerFolder -Force | Out-Null",
"  $pauseRecord = [ordered]@{ pausedAtUtc = [DateTimeOffset]::UtcNow.ToString('O'); machine = $env:COMPUTERNAME; source = 'FloDriveWatchdog'; vhdPath = $vhdx; sessionIds = @($sessionIds); pausedSessions = @($pausedSessions); resumeReady = $false }",
"  try { Write-FloPauseMarker $pauseRecord } catch { L ('pause marker could not be protected; Resilio was not stopped: ' + $_.Exception.Message); Write-DiagnosticEvent 'pause-marker-protection-failed' $probe 'pause marker could not be protected; Resilio was not stopped' 8; exit 8 }",
"  $askedAny = $false",
"  foreach ($process in $running) {",
"    $svc = $null; try { $svc = Get-CimInstance Win32_Service -Filter ('ProcessId=' + $process.Id) -ErrorAction Stop | Select-Object -First 1 } catch { }",
// Service-managed: remember it so resume knows to start IT again (starting the
// app EXE alone would leave a service-mode install dead).
"    if ($svc) { try { Stop-Service -Name $svc.Name -NoWait -ErrorAction Stop; $stoppedServices += [string]$svc.Name; $askedAny = $true; L ('asked the Resilio service ' + $svc.Name + ' to stop') } catch { L ('could not ask the Resilio service ' + $svc.Name + ' to stop: ' + $_.Exception.Message) } }",
// taskkill without /F sends WM_CLOSE — a graceful close the desktop app accepts.
"    else { $tk = 1; $eap = $ErrorActionPreference; try { $ErrorActionPreference = 'Continue'; & taskkill.exe /PID $process.Id 2>&1 | Out-Null; $tk = $LASTEXITCODE } catch { } finally { $ErrorActionPreference = $eap }; if ($tk -eq 0) { $askedAny = $true; L ('asked Resilio process ' + $process.Id + ' to close') } else { L ('Resilio process ' + $process.Id + ' could not be asked to close') } }",
"  }",
"  for ($i = 0; $askedAny -and $i -lt 30; $i++) {",
"    if (@(Get-ResilioProcesses).Count -eq 0) { break }",
"    Start-Sleep -Seconds 1",
"  }",
// Fallback: anything Windows still reports after graceful shutdown receives a
// forceful stop.
"  $forced = @(Get-ResilioProcesses)",
"  if ($forced.Count -gt 0) {",
"    if ($askedAny) { L 'Resilio did not close in 30 s and was stopped by force' } else { L 'Resilio could not be asked to close and was stopped by force' }",
"    foreach ($process in $forced) {",
"      try { Stop-Process -Id $process.Id -Force -ErrorAction Stop } catch { L ('could not pause process ' + $process.Id + ': ' + $_.Exception.Message) }",
"    }",
// Give them a brief moment to release the volume before the mount proceeds.
"    for ($i = 0; $i -lt 10; $i++) {",
"      if (@(Get-ResilioProcesses).Count -eq 0) { break }",
"      Start-Sleep -Seconds 1",
"    }",
"  }",
// Do NOT proceed to the mount script until the process is really gone.
"  $remaining = @(Get-ResilioProcesses)",
"  if ($remaining.Count -gt 0) { $remainingIds=(($remaining | ForEach-Object { $_.Id }) -join ','); L ('Resilio pause could not be verified; mount not attempted; remaining=' + $remainingIds); Write-DiagnosticEvent 'resilio-stop-failed' $probe ('Resilio pause could not be verified; remaining=' + $remainingIds) 7; exit 7 }",
"  L 'Resilio safely paused; mount recovery starting'",
"} else { L 'Resilio pause confirmed: no matching Resilio processes were running' }",
// ---------------------------------------------------------------
// MOUNT RECOVERY
// ---------------------------------------------------------------
"if ($RepairSystemLetter) {",
"  $repairPause = $null; if (Test-Path -LiteralPath $marker) { try { $repairPause = Get-Content -LiteralPath $marker -Raw -ErrorAction Stop | ConvertFrom-Json } catch { } }",
"  if (-not $repairPause -or [string]$repairPause.machine -ne $env:COMPUTERNAME -or [string]$repairPause.vhdPath -ne $vhdx) { $repairPause = [pscustomobject][ordered]@{ pausedAtUtc=[DateTimeOffset]::UtcNow.ToString('O'); machine=$env:COMPUTERNAME; source='FloDriveWatchdog'; vhdPath=$vhdx; sessionIds=@(); pausedSessions=@(); resumeReady=$false } }",
"  $repairPause | Add-Member -NotePropertyName repairSystemLetter -NotePropertyValue $true -Force; $repairPause | Add-Member -NotePropertyName pausedAtUtc -NotePropertyValue ([DateTimeOffset]::UtcNow.ToString('O')) -Force; $repairPause | Add-Member -NotePropertyName resumeReady -NotePropertyValue $false -Force; Write-FloPauseMarker $repairPause; L 'manual system-letter repair authorised after watchdog confirmed Resilio paused'",
"}",
"$mountArguments = @('-NoProfile','-NonInteractive','-ExecutionPolicy','Bypass','-File',$mount); if ($RepairSystemLetter) { $mountArguments += '-RepairSystemLetter' }",
"$windowsPowerShell = Join-Path $env:SystemRoot 'System32\\WindowsPowerShell\\v1.0\\powershell.exe'; & $windowsPowerShell @mountArguments",
"$mountExit = $LASTEXITCODE",
// Exit 10 = the mount routine reported the recovery mutex busy. Distinct from
// any other non-zero exit (genuine fault).
"if ($mountExit -eq 10) { L 'mount recovery is already in progress elsewhere; no second attempt was started'; Write-DiagnosticEvent 'busy' $probe 'protected mount routine reported recovery mutex busy' 10 }",
"elseif ($mountExit -ne 0) { L ('mount recovery exited ' + $mountExit); L ('SUMMARY: Q FAILED (watchdog-triggered remount): mount script exited ' + $mountExit) }",
// A zero exit code isn't proof: re-probe Q before reporting success and
// resuming Resilio.
"if ($mountExit -eq 0) { $postProbe = Get-FloDriveProbe; if ($postProbe -ne 'Healthy') { $mountExit = 12; L ('post-mount validation failed: ' + $postProbe); Write-DiagnosticEvent 'post-mount-validation-failed' $postProbe 'mount returned success but protected state, Q identity or serial could not be confirmed' 12 } else { L 'SUMMARY: Q ready (watchdog-triggered remount)'; $tail=Get-MountLogTail; Write-DiagnosticEvent 'mount-recovered' 'Healthy' ('watchdog-triggered remount completed; mountLogTail=' + $tail) 0; Start-DiagnosticPublish; Start-StoppedResilioServices; Mark-PauseResumeReady } }",
"if ($mountExit -ne 0 -and $mountExit -ne 10) { $tail=Get-MountLogTail; Write-DiagnosticEvent 'mount-failed' $probe ('mount script exited ' + $mountExit + '; mountLogTail=' + $tail) $mountExit }",
"exit $mountExit",
// Exit 11 distinguishes an unexpected error from a mount-script fault.
"} catch { $detail = $_.Exception.ToString(); L ('unexpected watchdog recovery failure: ' + $detail); try { Write-DiagnosticEvent 'unexpected-error' 'Uncertain' $detail 11 } catch { }; exit 11 }",
"finally { if ($ownsRecoveryMutex) { try { $recoveryMutex.ReleaseMutex() } catch { } }; $recoveryMutex.Dispose() }"
}));
        }

        /// <summary>
        /// Lists every ready fixed drive except the FloDrive letter itself and any volume whose
        /// label IsFloVolumeLabel accepts. The result is sorted by free space, largest first.
        /// </summary>
        public static List<FloDriveOption> GetFixedDriveOptions(char floLetter)
        {
            // Stays empty when no drive qualifies. Callers then receive an empty list, never null.
            var options = new List<FloDriveOption>();
            // The drive set is read once from DriveInfo.GetDrives.
            foreach (var drive in DriveInfo.GetDrives())
            {
                // A drive can fail on any of these property reads, for example when it is ejected
                // between enumeration and access. Such a drive is skipped, and the rest of the
                // list is still built.
                try
                {
                    // Checking IsReady first means the label and size reads below only run on
                    // mounted media.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    // Drive.Name is a root such as "D:\", so its first char is the letter. Both
                    // sides are upper-cased, so 'q' and "Q:\" count as the same drive.
                    if (char.ToUpperInvariant(drive.Name[0]) == char.ToUpperInvariant(floLetter)) continue;
                    // Excludes other volumes carrying a FloDrive label, so an existing FloDrive
                    // volume is never offered as a place to store the image.
                    if (IsFloVolumeLabel(drive.VolumeLabel)) continue;
                    // Each option records the root path, the free bytes and the total size.
                    // FreeBytes drives the ordering below.
                    options.Add(new FloDriveOption(drive.RootDirectory.FullName, drive.AvailableFreeSpace, drive.TotalSize));
                }
                catch { }
            }
            // Sorting is descending: with D: at 500 GB free and E: at 80 GB free, D: comes first.
            return options.OrderByDescending(o => o.FreeBytes).ToList();
        }

        /// <summary>
        /// Returns the first image found on a fixed drive. Because the candidates follow
        /// GetFixedDriveOptions' order, this is the one on the drive with the most free space. It
        /// is null when no image exists.
        /// </summary>
        public static string FindExistingFloVhd(char floLetter)
        {
            // FirstOrDefault on a list of strings yields null for an empty list.
            return FindExistingFloVhds(floLetter).FirstOrDefault();
        }

        // Collects the FloDrive files that already exist on the fixed drives.
        // A path we can't read is simply skipped.
        internal static List<string> FindExistingFloVhds(char floLetter)
        {
            // Candidates are gathered in the free-space order of GetFixedDriveOptions, and that
            // order survives Distinct.
            var candidates = new List<string>();
            // Drives for the FloDrive letter and FloDrive-labelled volumes were already removed,
            // so only images on other fixed drives are found.
            foreach (var option in GetFixedDriveOptions(floLetter))
            {
                // File.Exists can throw here, for example on a malformed path; the drive is then
                // left out.
                try
                {
                    // Paths are normalised before they are stored, so spellings of the same file
                    // can collapse in the Distinct below.
                    if (File.Exists(option.VhdPath)) candidates.Add(NormalisePath(option.VhdPath));
                }
                catch { }
            }
            // Duplicates are removed ignoring case, matching the case-insensitive file names on
            // Windows.
            return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// True only when the volume has the FloDrive shape and no explicit subst mapping exists.
        /// Shape true with subst false gives true; every other combination gives false.
        /// </summary>
        internal static bool FoldersJoinAtFloDrive(bool hasFloVolumeShape, bool substConfigured)
        {
            // A configured subst always wins, even on a correctly shaped volume.
            return hasFloVolumeShape && !substConfigured;
        }

        /// <summary>
        /// Reports an explicit folder mapping for the letter, either live or persistent across
        /// restarts.
        /// </summary>
        internal static bool IsSubstConfigured(char letter)
        {
            // Upper-cased because the live mapping table is looked up by char key.
            letter = char.ToUpperInvariant(letter);
            // If the live subst read throws, the persistent entry is still checked instead of
            // giving up.
            try { if (ReadSubstMappings().ContainsKey(letter)) return true; } catch { }
            // Any non-blank persistent target counts as configured. A failed read is treated as
            // not configured.
            try { return !string.IsNullOrWhiteSpace(ReadPersistentSubstMapping(letter)); }
            catch { return false; }
        }

        /// <summary>
        /// Throws unless the letter, upper-cased, equals CompanyDrive.Current.Letter. Every setup
        /// path calls this before touching storage.
        /// </summary>
        internal static void RequireCompanyLetter(char letter)
        {
            // Only the argument is upper-cased; the configured letter is compared as stored.
            if (char.ToUpperInvariant(letter) != CompanyDrive.Current.Letter)
                throw new InvalidOperationException($"FloDrive is fixed to {CompanyDrive.Current.Root} on every company computer.");
        }

        /// <summary>
        /// Creates a new image, moves one, or repairs one in place, then returns a fresh InspectVhd
        /// status. The default size of 2097152 MB is 2 TiB (2097152 / 1024 = 2048 GB). With
        /// requireExisting set, the image must already be at vhdPath and must not be moved.
        /// </summary>
        public static FloVhdStatus CreateOrRepairFloVhd(
            char letter,
            string vhdPath,
            int sizeMb = 2097152,
            string moveFromVhdPath = null,
            bool requireExisting = false)
        {
            // Upper-casing before RequireCompanyLetter makes a lower-case letter pass the check.
            letter = char.ToUpperInvariant(letter);
            // Runs before any file or drive is inspected, so a wrong letter leaves no staged files
            // behind.
            RequireCompanyLetter(letter);
            // Normalised once here, so the checks, the staged scripts and the returned status all
            // use the same path text.
            vhdPath = NormalisePath(vhdPath);
            // In repair mode a missing file stops the call before anything runs, so a new drive is
            // never created in place of the lost one.
            if (requireExisting && !File.Exists(vhdPath))
                throw new IOException($"Your existing FloDrive file is unavailable at {vhdPath}. No new drive was created. Reconnect the disk holding that file and try again.");
            // A repair combined with a move source is rejected as well.
            if (requireExisting && !string.IsNullOrWhiteSpace(moveFromVhdPath))
                throw new InvalidOperationException("Repair must use the existing FloDrive in its current location.");
            // Deploys the icon before the elevated script runs, which places it through the
            // __ICO__ token.
            EnsureFloIconDeployed();

            // Reads the letter's current state to decide whether the letter is free.
            var current = InspectVhd(letter, vhdPath);
            // A mounted volume that is not FloDrive is refused, unless a live subst owns the
            // letter. That case falls through to the subst check below, which then rejects it with
            // its own message.
            if (current.Mounted && !current.IsFloDrive && !ReadSubstMappings().ContainsKey(letter))
                throw new InvalidOperationException($"{letter}: is already used by another drive. FloDrive will not replace or relabel it.");
            // Any live or persistent folder mapping blocks the virtual disk, so an explicit
            // mapping is always kept.
            if (IsSubstConfigured(letter))
                throw new InvalidOperationException($"{letter}: already has an explicit folder mapping. FloDrive will retain it and will not replace it with a virtual disk.");

            // The staging folder sits under the user's temp path and is created if missing.
            var stageDir = Path.Combine(Path.GetTempPath(), "FloDriveSetup");
            // CreateDirectory is a no-op when the folder already exists.
            Directory.CreateDirectory(stageDir);
            // GUID names with the N format (32 hex digits) keep concurrent or repeated runs from
            // overwriting each other's staged scripts.
            var mountScript = Path.Combine(stageDir, $"mount-{Guid.NewGuid():N}.ps1");
            // The mount script is written with the current QDriveLockScriptsAware result, so it
            // matches the watchdog built below.
            File.WriteAllText(mountScript, BuildMountScriptContent(letter, vhdPath, QDriveLockScriptsAware()));
            // The watchdog gets its own GUID name next to the mount script.
            var watchdogScript = Path.Combine(stageDir, $"watch-{Guid.NewGuid():N}.ps1");
            // BuildWatchdogScriptContent receives the same letter and path as the mount script, so
            // both describe one image.
            File.WriteAllText(watchdogScript, BuildWatchdogScriptContent(letter, vhdPath, QDriveLockScriptsAware()));

            // The staged files only need to exist while the elevated script runs; it reads them
            // through the __MOUNTSRC__ and __WATCHSRC__ tokens.
            try
            {
                // The staged paths are passed into the template so the elevated script can install
                // both scripts.
                RunElevatedScriptBody(BuildCreateVhdScript(letter, vhdPath, sizeMb, mountScript, moveFromVhdPath, watchdogScript, requireExisting));
            }
            finally
            {
                // Runs in finally, so the staged files are removed even when the elevated run
                // throws.
                TryDelete(mountScript);
                // TryDelete is used for both files, so a failed delete does not hide the original
                // exception.
                TryDelete(watchdogScript);
            }
            // Tells the shell the drive root changed, so Explorer refreshes its view of the
            // letter.
            NotifyShell($"{letter}:\\");
            // The returned status is read after the elevated work, not taken from the earlier
            // inspection.
            return InspectVhd(letter, vhdPath);
        }

        /// <summary>
        /// Returns the letter to a folder mapping and reports success only after checking both the
        /// live and the after-restart targets. deleteVhdFile is passed straight to the rollback
        /// script.
        /// </summary>
        public static FloVhdStatus RollbackToSubst(char letter, string vhdPath, string substBackingPath, bool deleteVhdFile = false)
        {
            // Upper-cased so it matches the keys of the live subst table.
            letter = char.ToUpperInvariant(letter);
            // Both paths are normalised, so the later PathsEqual checks compare like with like.
            vhdPath = NormalisePath(vhdPath);
            // The backing folder is normalised before its root is compared with the letter.
            substBackingPath = NormalisePath(substBackingPath);

            // The target folder must exist before anything is detached.
            if (!Directory.Exists(substBackingPath))
                throw new DirectoryNotFoundException($"The rollback folder does not exist: {substBackingPath}");
            // Rejects a folder on the drive being rolled back. With letter Q and backing Q:\Data,
            // the root "Q:\" matches "Q:\", so the call throws.
            if (string.Equals(Path.GetPathRoot(substBackingPath), $"{letter}:\\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"The rollback folder cannot be inside {letter}: because that drive must be detached first.");

            // The elevated script does the detach and remapping. The checks below run in this
            // process afterwards.
            RunElevatedScriptBody(BuildRollbackScript(letter, vhdPath, substBackingPath, deleteVhdFile));

            // If the live mapping is not in place after the script, apply it once more; then verify both the
            // live and the after-restart targets before success is reported.
            if (!ReadSubstMappings().TryGetValue(letter, out var restoredMapping))
            {
                // /d skips cmd AutoRun commands, and the folder is quoted so paths with spaces
                // survive. This retry runs once only.
                RunCommand("cmd.exe", $"/d /c subst {letter}: \"{substBackingPath}\"");
                // Reads the table again. If the mapping is still absent, restoredMapping stays
                // null and the check below throws.
                ReadSubstMappings().TryGetValue(letter, out restoredMapping);
            }
            // A missing mapping and one pointing at another folder fail in the same way, and no
            // success is returned.
            if (string.IsNullOrWhiteSpace(restoredMapping) || !PathsEqual(restoredMapping, substBackingPath))
                throw new InvalidOperationException($"{letter}: was not restored to the requested folder. No success was recorded.");
            // The persistent entry must also point at the folder, so the mapping survives a
            // restart.
            if (!IsExpectedPersistentSubst(ReadPersistentSubstMapping(letter), substBackingPath))
                throw new InvalidOperationException($"{letter}: has the wrong after-restart target. No success was recorded.");
            // Refreshes the shell only after both checks pass.
            NotifyShell($"{letter}:\\");
            // The status is inspected for vhdPath even though the letter is now a folder mapping.
            return InspectVhd(letter, vhdPath);
        }

        /// <summary>
        /// Writes a script body to a temp file, runs it through RunPowerShellElevated, and always
        /// deletes the file afterwards.
        /// </summary>
        private static void RunElevatedScriptBody(string scriptBody)
        {
            // Uses the same staging folder as CreateOrRepairFloVhd.
            var dir = Path.Combine(Path.GetTempPath(), "FloDriveSetup");
            // Creates the folder if it is missing, so the write below cannot fail for a missing
            // directory.
            Directory.CreateDirectory(dir);
            // A fresh GUID name per call keeps parallel elevated runs apart.
            var script = Path.Combine(dir, $"flodrive-vhd-{Guid.NewGuid():N}.ps1");
            // The body is written exactly as given; callers have already filled in any tokens.
            File.WriteAllText(script, scriptBody);
            // The file only has to live for the length of the elevated call.
            try
            {
                // The call operator runs the file by path. Single quotes are doubled, so a temp
                // path containing an apostrophe stays a valid literal.
                RunPowerShellElevated($"& '{script.Replace("'", "''")}'");
            }
            finally
            {
                // Runs on success and on failure, so no script body is left in temp.
                TryDelete(script);
            }
        }

        /// <summary>
        /// Fills the elevated setup template. The storage identity functions are prepended so the
        /// template can call them.
        /// </summary>
        internal static string BuildCreateVhdScript(char letter, string vhdPath, int sizeMb, string stagedMountScript, string moveFromVhdPath = null, string stagedWatchdogScript = null, bool requireExisting = false)
        {
            // Replacements run in order, so tokens inside the inserted setup-and-verify script and
            // the retired-task block are filled by the later Replace calls. Values that land in
            // quoted literals (__VHD__, __OLDVHD__, __MOUNTSRC__, __WATCHSRC__) have single quotes
            // doubled. A null move source becomes the normalised empty string. A null staged
            // watchdog falls back to the mount script path plus ".watch.ps1".
            return (BuildStorageIdentityFunctions() + CreateVhdTemplate)
                .Replace("__SETUPMOUNTANDVERIFY__", BuildSetupMountAndVerifyScript())
                .Replace("__REQUIREEXISTING__", requireExisting ? "$true" : "$false")
                .Replace("__VHD__", vhdPath.Replace("'", "''"))
                .Replace("__OLDVHD__", NormalisePath(moveFromVhdPath ?? "").Replace("'", "''"))
                .Replace("__LETTER__", letter.ToString())
                .Replace("__SIZE__", sizeMb.ToString())
                .Replace("__ICO__", FloIcoPath)
                .Replace("__MOUNTPS1__", FloMountScriptPath)
                .Replace("__MOUNTBAKPS1__", FloMountScriptBackupPath)
                .Replace("__MOUNTSRC__", stagedMountScript.Replace("'", "''"))
                .Replace("__WATCHPS1__", FloWatchdogScriptPath)
                .Replace("__WATCHBAKPS1__", FloWatchdogScriptBackupPath)
                .Replace("__REQUESTDIR__", FloMountRequestFolderPath)
                .Replace("__REQUEST__", FloMountRequestPath)
                .Replace("__WATCHSRC__", (stagedWatchdogScript ?? stagedMountScript + ".watch.ps1").Replace("'", "''"))
                .Replace("__RETIREDUPDATETASKS__", BuildRetiredUpdateTaskRemoval())
                .Replace("__LABEL__", FloDriveLabel)
                .Replace("__TASK__", FloVhdMountTaskName)
                .Replace("__WATCHTASK__", FloVhdWatchdogTaskName);
        }
    }
}

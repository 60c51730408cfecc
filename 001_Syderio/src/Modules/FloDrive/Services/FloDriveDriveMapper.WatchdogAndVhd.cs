/*
 * Generates and runs the PowerShell that keeps a drive letter backed by a VHDX image.
 * BuildWatchdogScriptContent produces the recovery watchdog, and BuildCreateVhdScript fills the
 * create template. CreateOrRepairFloVhd stages a mount script and a watchdog script in temp files,
 * then runs the filled create script elevated through RunElevatedScriptBody, which writes its own
 * temp file and deletes it afterwards. RollbackToSubst goes the other way: it runs an elevated
 * rollback script, then requires both the live and the after-restart subst mapping to point at the
 * requested folder. Helpers enumerate fixed drives to find candidate host volumes and existing
 * image files, and report whether a letter already carries a subst mapping; create and rollback
 * both end by re-inspecting the letter with InspectVhd and returning that status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.FloDrive.Services.QDriveLock;
using System.Reflection;

namespace Syderio.Modules.FloDrive.Services
{
    public static partial class FloDriveDriveMapper
    {
        /// <summary>
        /// Joins the watchdog lines with CRLF after passing them through
        /// QDriveLockScriptWeaving.Watchdog; apostrophes in embedded paths are doubled so they stay
        /// inside PowerShell single-quoted literals. The script takes a global recovery mutex and
        /// exits 10 when another holder has it. It exits 0 when an alias points at a live folder,
        /// then probes the letter as Healthy, Missing, Foreign or Uncertain, re-probing Uncertain
        /// twice more at 2 s intervals. Before mounting it writes a pause marker and stops the
        /// matched sync processes, exiting 8 or 7 on failure; a mount that reports success but does
        /// not re-probe Healthy becomes exit 12.
        /// </summary>
        internal static string BuildWatchdogScriptContent(char letter, string vhdPath,
            bool qdriveLockAware) => string.Join("\r\n", QDriveLockScriptWeaving.Watchdog(qdriveLockAware, letter, vhdPath, new[]
        {
            "param([switch]$RepairSystemLetter)",
            "$ErrorActionPreference = 'Stop'",
            "$letter = '" + letter + "'",
            "$vhdx = '" + vhdPath.Replace("'", "''") + "'",
            "$mount = '" + FloMountScriptPath.Replace("'", "''") + "'",
            "$request = '" + FloMountRequestPath.Replace("'", "''") + "'",
            "$marker = '" + FloWatchdogPauseStatePath.Replace("'", "''") + "'",
            "$diagnostics = '" + FloWatchdogDiagnosticsPath.Replace("'", "''") + "'",
            "$diagnosticState = Join-Path $diagnostics 'last-state.json'",
            "$diagnosticShared = '" + char.ToUpperInvariant(letter) + @":\General\SydeRio\Drive Health Reports\History\Watchdog'",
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
"  if ([string]::IsNullOrWhiteSpace([string]$target)) { return $false }",
"  if (Test-Path -LiteralPath $target) { return $true }",
"  L ('leftover Q: alias target no longer exists; alias cleared: ' + $target)",
"  if ($liveLine) { & subst.exe ($letter + ':') /d 2>$null | Out-Null } else { Remove-ItemProperty -LiteralPath $dos -Name ($letter + ':') -ErrorAction SilentlyContinue }",
"  return $false",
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
            "function Get-ResilioProcesses {",
            "  $names = @('Resilio Sync', 'rslsync', 'btsync')",
            "  return @(Get-Process -ErrorAction SilentlyContinue | Where-Object { $names -contains $_.ProcessName })",
            "}",
            "function Start-StoppedResilioServices {",
            "  foreach ($s in @($script:stoppedServices)) { if ([string]::IsNullOrWhiteSpace([string]$s)) { continue }; try { Start-Service -Name $s -ErrorAction Stop; L ('started the Resilio service ' + $s + ' again') } catch { L ('could not start the Resilio service ' + $s + ' again: ' + $_.Exception.Message) } }",
            "}",
            BuildRetiredUpdateTaskRemoval(),
            BuildWatchdogMountTaskRepair(),
            BuildWatchdogDesktopUpdateRepair(),
            "if (Has-ExplicitQAlias) { exit 0 }",
            "if (-not (Test-FloDriveStateMatchesScript)) { L 'recovery refused before pause: protected machine state does not match this watchdog'; exit 3 }",
            "if (Test-Path -LiteralPath $request) { Remove-Item -LiteralPath $request -Force -ErrorAction SilentlyContinue; L 'accepted the desktop protected mount request' }",
            "$probe = Get-FloDriveProbe",
            "if ($probe -eq 'Healthy') { Invoke-FloReTrimRequest }",
            "if ($probe -eq 'Healthy') { Write-DiagnosticEvent 'healthy' $probe 'watchdog confirmed a healthy Q probe' 0; Start-DiagnosticPublish; Ensure-FloDriveVolumeSerialPersisted; Mark-PauseResumeReady; exit 0 }",
            "for ($attempt = 1; $attempt -lt 3 -and $probe -eq 'Uncertain'; $attempt++) {",
            "  Start-Sleep -Seconds 2",
            "  $probe = Get-FloDriveProbe",
            "  if ($probe -eq 'Healthy') { Write-DiagnosticEvent 'healthy' $probe 'watchdog confirmed a healthy Q probe after retry' 0; Start-DiagnosticPublish; Ensure-FloDriveVolumeSerialPersisted; Mark-PauseResumeReady; exit 0 }",
            "}",
            "if ($probe -eq 'Uncertain' -and -not $RepairSystemLetter) { L 'Windows could not confirm Q after three checks; Resilio and Q were left untouched'; Write-DiagnosticEvent 'uncertain' $probe 'Windows could not confirm Q after three checks' 9; exit 9 }",
            "if ($probe -eq 'Uncertain' -and $RepairSystemLetter) { L 'manual system-letter repair will continue to protected mount inspection after Resilio is paused'; Write-DiagnosticEvent 'manual-repair-inspection' $probe 'bounded probe remained uncertain; protected storage inspection requested' 9 }",
            "if ($probe -eq 'Missing') { Write-DiagnosticEvent 'missing' $probe 'Q or the configured FloDrive container was missing; recovery requested' 2 }",
            "if ($probe -eq 'Foreign') { Write-DiagnosticEvent 'foreign' $probe 'Q was present but did not match the configured FloDrive image' 3 }",
            "if (-not (Test-Path -LiteralPath $mount)) { Write-DiagnosticEvent 'mount-script-missing' $probe 'protected mount script is missing' 2 }",
            "if (-not (Test-Path -LiteralPath $mount)) { L 'protected mount script is missing'; exit 2 }",
            "$stoppedServices = @()",
            "$running = @(Get-ResilioProcesses)",
            "if ($running.Count -gt 0) {",
            "  function Get-OwnerSid($process) { try { $w = Get-CimInstance Win32_Process -Filter ('ProcessId=' + $process.Id) -ErrorAction Stop; $r = Invoke-CimMethod -InputObject $w -MethodName GetOwnerSid -ErrorAction Stop; if ($r.ReturnValue -eq 0) { return [string]$r.Sid } } catch { }; return $null }",
            "  $oldSessions = @(); if (Test-Path -LiteralPath $marker) { try { $old = Get-Content -LiteralPath $marker -Raw | ConvertFrom-Json; $oldSessions = @($old.pausedSessions) } catch { } }",
            "  $currentClaims = @(); foreach ($process in $running) { $sid = Get-OwnerSid $process; if ([string]::IsNullOrWhiteSpace($sid)) { L ('could not identify Resilio owner for process ' + $process.Id + '; refusing to claim a new pause'); Write-DiagnosticEvent 'pause-owner-unknown' $probe ('could not identify owner SID for process ' + $process.Id) 8; exit 8 }; $sessionId = [int]$process.SessionId; if (-not (@($currentClaims) | Where-Object { [int]$_.sessionId -eq $sessionId -and [string]$_.userSid -eq $sid })) { $currentClaims += [ordered]@{ sessionId=$sessionId; userSid=$sid; token=[guid]::NewGuid().ToString('D') } } }",
            "  $pausedSessions = @($oldSessions | Where-Object { $claim = $_; -not (@($currentClaims) | Where-Object { [int]$_.sessionId -eq [int]$claim.sessionId -and [string]$_.userSid -eq [string]$claim.userSid }) }) + @($currentClaims)",
            "  $sessionIds = @($pausedSessions | ForEach-Object { [int]$_.sessionId } | Sort-Object -Unique)",
            "  $markerFolder = Split-Path -Parent $marker",
            "  New-Item -ItemType Directory -Path $markerFolder -Force | Out-Null",
            "  $pauseRecord = [ordered]@{ pausedAtUtc = [DateTimeOffset]::UtcNow.ToString('O'); machine = $env:COMPUTERNAME; source = 'FloDriveWatchdog'; vhdPath = $vhdx; sessionIds = @($sessionIds); pausedSessions = @($pausedSessions); resumeReady = $false }",
            "  try { Write-FloPauseMarker $pauseRecord } catch { L ('pause marker could not be protected; Resilio was not stopped: ' + $_.Exception.Message); Write-DiagnosticEvent 'pause-marker-protection-failed' $probe 'pause marker could not be protected; Resilio was not stopped' 8; exit 8 }",
            "  $askedAny = $false",
            "  foreach ($process in $running) {",
            "    $svc = $null; try { $svc = Get-CimInstance Win32_Service -Filter ('ProcessId=' + $process.Id) -ErrorAction Stop | Select-Object -First 1 } catch { }",
            "    if ($svc) { try { Stop-Service -Name $svc.Name -NoWait -ErrorAction Stop; $stoppedServices += [string]$svc.Name; $askedAny = $true; L ('asked the Resilio service ' + $svc.Name + ' to stop') } catch { L ('could not ask the Resilio service ' + $svc.Name + ' to stop: ' + $_.Exception.Message) } }",
            "    else { $tk = 1; $eap = $ErrorActionPreference; try { $ErrorActionPreference = 'Continue'; & taskkill.exe /PID $process.Id 2>&1 | Out-Null; $tk = $LASTEXITCODE } catch { } finally { $ErrorActionPreference = $eap }; if ($tk -eq 0) { $askedAny = $true; L ('asked Resilio process ' + $process.Id + ' to close') } else { L ('Resilio process ' + $process.Id + ' could not be asked to close') } }",
            "  }",
            "  for ($i = 0; $askedAny -and $i -lt 30; $i++) {",
            "    if (@(Get-ResilioProcesses).Count -eq 0) { break }",
            "    Start-Sleep -Seconds 1",
            "  }",
            "  $forced = @(Get-ResilioProcesses)",
            "  if ($forced.Count -gt 0) {",
            "    if ($askedAny) { L 'Resilio did not close in 30 s and was stopped by force' } else { L 'Resilio could not be asked to close and was stopped by force' }",
            "    foreach ($process in $forced) {",
            "      try { Stop-Process -Id $process.Id -Force -ErrorAction Stop } catch { L ('could not pause process ' + $process.Id + ': ' + $_.Exception.Message) }",
            "    }",
            "    for ($i = 0; $i -lt 10; $i++) {",
            "      if (@(Get-ResilioProcesses).Count -eq 0) { break }",
            "      Start-Sleep -Seconds 1",
            "    }",
            "  }",
            "  $remaining = @(Get-ResilioProcesses)",
            "  if ($remaining.Count -gt 0) { $remainingIds=(($remaining | ForEach-Object { $_.Id }) -join ','); L ('Resilio pause could not be verified; mount not attempted; remaining=' + $remainingIds); Write-DiagnosticEvent 'resilio-stop-failed' $probe ('Resilio pause could not be verified; remaining=' + $remainingIds) 7; exit 7 }",
            "  L 'Resilio safely paused; mount recovery starting'",
            "} else { L 'Resilio pause confirmed: no matching Resilio processes were running' }",
            "if ($RepairSystemLetter) {",
            "  $repairPause = $null; if (Test-Path -LiteralPath $marker) { try { $repairPause = Get-Content -LiteralPath $marker -Raw -ErrorAction Stop | ConvertFrom-Json } catch { } }",
            "  if (-not $repairPause -or [string]$repairPause.machine -ne $env:COMPUTERNAME -or [string]$repairPause.vhdPath -ne $vhdx) { $repairPause = [pscustomobject][ordered]@{ pausedAtUtc=[DateTimeOffset]::UtcNow.ToString('O'); machine=$env:COMPUTERNAME; source='FloDriveWatchdog'; vhdPath=$vhdx; sessionIds=@(); pausedSessions=@(); resumeReady=$false } }",
            "  $repairPause | Add-Member -NotePropertyName repairSystemLetter -NotePropertyValue $true -Force; $repairPause | Add-Member -NotePropertyName pausedAtUtc -NotePropertyValue ([DateTimeOffset]::UtcNow.ToString('O')) -Force; $repairPause | Add-Member -NotePropertyName resumeReady -NotePropertyValue $false -Force; Write-FloPauseMarker $repairPause; L 'manual system-letter repair authorised after watchdog confirmed Resilio paused'",
            "}",
            "$mountArguments = @('-NoProfile','-NonInteractive','-ExecutionPolicy','Bypass','-File',$mount); if ($RepairSystemLetter) { $mountArguments += '-RepairSystemLetter' }",
            "$windowsPowerShell = Join-Path $env:SystemRoot 'System32\\WindowsPowerShell\\v1.0\\powershell.exe'; & $windowsPowerShell @mountArguments",
            "$mountExit = $LASTEXITCODE",
            "if ($mountExit -eq 10) { L 'mount recovery is already in progress elsewhere; no second attempt was started'; Write-DiagnosticEvent 'busy' $probe 'protected mount routine reported recovery mutex busy' 10 }",
            "elseif ($mountExit -ne 0) { L ('mount recovery exited ' + $mountExit); L ('SUMMARY: Q FAILED (watchdog-triggered remount): mount script exited ' + $mountExit) }",
            "if ($mountExit -eq 0) { $postProbe = Get-FloDriveProbe; if ($postProbe -ne 'Healthy') { $mountExit = 12; L ('post-mount validation failed: ' + $postProbe); Write-DiagnosticEvent 'post-mount-validation-failed' $postProbe 'mount returned success but protected state, Q identity or serial could not be confirmed' 12 } else { L 'SUMMARY: Q ready (watchdog-triggered remount)'; $tail=Get-MountLogTail; Write-DiagnosticEvent 'mount-recovered' 'Healthy' ('watchdog-triggered remount completed; mountLogTail=' + $tail) 0; Start-DiagnosticPublish; Start-StoppedResilioServices; Mark-PauseResumeReady } }",
            "if ($mountExit -ne 0 -and $mountExit -ne 10) { $tail=Get-MountLogTail; Write-DiagnosticEvent 'mount-failed' $probe ('mount script exited ' + $mountExit + '; mountLogTail=' + $tail) $mountExit }",
            "exit $mountExit",
            "} catch { $detail = $_.Exception.ToString(); L ('unexpected watchdog recovery failure: ' + $detail); try { Write-DiagnosticEvent 'unexpected-error' 'Uncertain' $detail 11 } catch { }; exit 11 }",
            "finally { if ($ownsRecoveryMutex) { try { $recoveryMutex.ReleaseMutex() } catch { } }; $recoveryMutex.Dispose() }",
        }));

        /// <summary>
        /// Collects candidate host volumes: ready fixed drives other than the FloDrive letter
        /// itself and other than any volume whose label IsFloVolumeLabel accepts;
        /// FindExistingFloVhds checks each option's VhdPath for an image.
        /// </summary>
        public static List<FloDriveOption> GetFixedDriveOptions(char floLetter)
        {
            var list = new List<FloDriveOption>();
            // DriveInfo.GetDrives enumerates every logical drive, including removable, network and
            // optical ones; those are dropped by the DriveType test below.
            foreach (var d in DriveInfo.GetDrives())
            {
                // IsReady, VolumeLabel and the size properties can throw for a drive that goes
                // away or denies access during enumeration; the empty catch skips only that drive
                // and keeps the rest of the list.
                try
                {
                    // IsReady is tested before any label or size property is read, so a fixed
                    // drive with no usable volume is skipped without touching those properties.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    // Name looks like "D:\", so its first character is the letter; both sides are
                    // upper-cased so a lower-case floLetter still excludes the drive.
                    if (char.ToUpperInvariant(d.Name[0]) == char.ToUpperInvariant(floLetter)) continue;
                    if (IsFloVolumeLabel(d.VolumeLabel)) continue;
                    list.Add(new FloDriveOption(d.RootDirectory.FullName, d.AvailableFreeSpace, d.TotalSize));
                }
                catch { }
            }
            // Ordered by free space, largest first: D: with 50 GB free and E: with 200 GB free
            // yields E: then D:, which also decides which image FindExistingFloVhd returns when
            // both volumes hold one.
            return list.OrderByDescending(o => o.FreeBytes).ToList();
        }

        public static string FindExistingFloVhd(char floLetter)
        {
            // Takes the first hit in free-space order; returns null when no candidate volume holds
            // an image file.
            return FindExistingFloVhds(floLetter).FirstOrDefault();
        }

        internal static List<string> FindExistingFloVhds(char floLetter)
        {
            var found = new List<string>();
            // Reuses GetFixedDriveOptions, so the FloDrive letter and Flo-labelled volumes are
            // never searched.
            foreach (var option in GetFixedDriveOptions(floLetter))
            {
                try
                {
                    // File.Exists returns false rather than throwing for an unreadable path, so
                    // such a volume simply contributes nothing; only paths that exist are
                    // normalised and kept.
                    if (File.Exists(option.VhdPath))
                        found.Add(NormalisePath(option.VhdPath));
                }
                catch
                {
                    // Offline, unreadable or inaccessible volumes are normal.
                }
            }

            // Distinct is case-insensitive on the normalised paths, so two options that resolve to
            // the same file count once.
            return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// True only when the volume has the expected Flo shape and no subst mapping is configured:
        /// (true, false) gives true, while (true, true) and (false, false) give false.
        /// </summary>
        internal static bool FoldersJoinAtFloDrive(bool hasFloVolumeShape, bool substConfigured)
            => hasFloVolumeShape && !substConfigured;

        /// <summary>
        /// A letter counts as mapped if either the live subst table or the persistent mapping names
        /// it. Each read has its own catch, so a failing live read still falls through to the
        /// persistent check, and a failing persistent read yields false.
        /// </summary>
        internal static bool IsSubstConfigured(char letter)
        {
            // Both lookups below use the upper-case letter.
            letter = char.ToUpperInvariant(letter);
            try
            {
                if (ReadSubstMappings().ContainsKey(letter)) return true;
            }
            catch
            {
            }

            try
            {
                // Any non-blank persistent target counts as configured; the target itself is not
                // validated here.
                return !string.IsNullOrWhiteSpace(ReadPersistentSubstMapping(letter));
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------- create ---

        internal static void RequireCompanyLetter(char letter)
        {
            // The argument is upper-cased before it is compared with CompanyDrive.Current.Letter;
            // any other letter throws before any file is staged or script run.
            if (char.ToUpperInvariant(letter) != CompanyDrive.Current.Letter)
                throw new InvalidOperationException(
                    "FloDrive is fixed to " + CompanyDrive.Current.Root + " on every company computer.");
        }

        /// <summary>
        /// Creates the image or repairs an existing one. sizeMb defaults to 2097152 MB, which is
        /// 2048 GB or 2 TiB. Every refusal happens before anything is written to disk; scripts are
        /// staged only once all checks pass.
        /// </summary>
        public static FloVhdStatus CreateOrRepairFloVhd(char letter, string vhdPath, int sizeMb = 2097152, string moveFromVhdPath = null, bool requireExisting = false)
        {
            letter = char.ToUpperInvariant(letter);
            RequireCompanyLetter(letter);
            // The normalised path is what gets embedded in the staged scripts and the create
            // script, so all three agree on one spelling.
            vhdPath = NormalisePath(vhdPath);
            // In repair mode a missing image throws here, so a repair can never fall through to
            // creating a fresh, empty drive.
            if (requireExisting && !File.Exists(vhdPath))
                throw new IOException("Your existing FloDrive file is unavailable at " + vhdPath +
                    ". No new drive was created. Reconnect the disk holding that file and try again.");
            // Repair keeps the image where it is; combining requireExisting with a move source is
            // refused.
            if (requireExisting && !string.IsNullOrWhiteSpace(moveFromVhdPath))
                throw new InvalidOperationException("Repair must use the existing FloDrive in its current location.");
            // Runs before the elevated script, which references FloIcoPath through the __ICO__
            // placeholder.
            EnsureFloIconDeployed();
            var before = InspectVhd(letter, vhdPath, null);
            // A mounted volume that is not FloDrive means another drive owns the letter. A live
            // subst is excluded here because the IsSubstConfigured check below gives that case its
            // own message.
            if (before.Mounted && !before.IsFloDrive && !ReadSubstMappings().ContainsKey(letter))
                throw new InvalidOperationException(
                    letter + ": is already used by another drive. FloDrive will not replace or relabel it.");

            // Rejects both live and persisted folder mappings, so a subst that exists only after
            // the next restart also blocks creation.
            if (IsSubstConfigured(letter))
                throw new InvalidOperationException(
                    letter + ": already has an explicit folder mapping. FloDrive will retain it and will not " +
                    "replace it with a virtual disk.");

            // A GUID in each file name keeps concurrent runs from overwriting each other's staged
            // scripts; the directory created next also holds the watchdog copy.
            var stagedMount = Path.Combine(Path.GetTempPath(), "FloDriveSetup", "mount-" + Guid.NewGuid().ToString("N") + ".ps1");
            Directory.CreateDirectory(Path.GetDirectoryName(stagedMount));
            // The mount and watchdog scripts are generated from the same letter and normalised
            // path, so the watchdog's identity checks describe the image this run creates.
            File.WriteAllText(stagedMount, BuildMountScriptContent(letter, vhdPath, QDriveLockScriptsAware()));
            var stagedWatch = Path.Combine(Path.GetTempPath(), "FloDriveSetup", "watch-" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(stagedWatch, BuildWatchdogScriptContent(letter, vhdPath, QDriveLockScriptsAware()));
            try
            {
                // The staged paths are substituted into the create script's __MOUNTSRC__ and
                // __WATCHSRC__ placeholders, so the files must exist until the elevated run
                // returns.
                RunElevatedScriptBody(BuildCreateVhdScript(letter, vhdPath, sizeMb, stagedMount, moveFromVhdPath, stagedWatch, requireExisting));
            }
            finally
            {
                // Runs whether elevation succeeds or throws, so staged copies never outlive the
                // call.
                TryDelete(stagedMount);
                TryDelete(stagedWatch);
            }

            // Lets the shell refresh the drive's appearance after the letter changed underneath
            // it.
            NotifyShell(letter + ":\\");
            // The result comes from a fresh inspection rather than from the script's outcome, so
            // the caller must read the returned status to learn whether the drive is actually
            // mounted.
            var after = InspectVhd(letter, vhdPath, null);

            return after;
        }

        // -------------------------------------------------------- rollback ---

        public static FloVhdStatus RollbackToSubst(char letter, string vhdPath, string substBackingPath,
            bool deleteVhdFile = false)
        {
            letter = char.ToUpperInvariant(letter);
            vhdPath = NormalisePath(vhdPath);
            // All three inputs are normalised before use, so the comparisons below work on one
            // form of each path.
            substBackingPath = NormalisePath(substBackingPath);

            // The backing folder must already exist; rollback never creates it.
            if (!Directory.Exists(substBackingPath))
                throw new DirectoryNotFoundException("The rollback folder does not exist: " + substBackingPath);
            // Path.GetPathRoot of Q:\Backup is "Q:\", so with letter Q it matches and is rejected:
            // that folder would vanish once the drive is detached.
            if (string.Equals(Path.GetPathRoot(substBackingPath), letter + @":\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The rollback folder cannot be inside " + letter + ": because that drive must be detached first.");

            // The elevated rollback script does the detach and the mapping; the checks below
            // verify its effect instead of trusting it.
            RunElevatedScriptBody(BuildRollbackScript(letter, vhdPath, substBackingPath, deleteVhdFile));

            // If the live subst table lacks the letter, plain subst is run without elevation as a
            // second attempt and the table is read again; h stays null if that also fails.
            if (!ReadSubstMappings().TryGetValue(letter, out var h))
            {
                // Fallback if the worker command did not take.
                RunCommand("cmd.exe", "/d /c subst " + letter + @": """ + substBackingPath + @"""");
                ReadSubstMappings().TryGetValue(letter, out h);
            }
            // The live mapping must exist and PathsEqual the requested folder; otherwise the
            // method throws instead of returning a status.
            if (string.IsNullOrWhiteSpace(h) || !PathsEqual(h, substBackingPath))
                throw new InvalidOperationException(
                    letter + ": was not restored to the requested folder. No success was recorded.");

            // The after-restart mapping must also match, so a rollback that would not survive a
            // reboot is reported as a failure.
            if (!IsExpectedPersistentSubst(ReadPersistentSubstMapping(letter), substBackingPath))
                throw new InvalidOperationException(
                    letter + ": has the wrong after-restart target. No success was recorded.");

            NotifyShell(letter + @":\");
            // Inspects the original image path, which lets the caller confirm the drive is no
            // longer mounted.
            return InspectVhd(letter, vhdPath, null);
        }

        // --------------------------------------------------------- elevate ---

        private static void RunElevatedScriptBody(string scriptBody)
        {
            // Uses the same temp folder as the staged mount and watchdog scripts.
            var dir = Path.Combine(Path.GetTempPath(), "FloDriveSetup");
            Directory.CreateDirectory(dir);
            // A GUID file name keeps parallel elevated runs apart.
            var path = Path.Combine(dir, "flodrive-vhd-" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(path, scriptBody);
            try
            {
                // The path is wrapped in single quotes for the call operator; doubling apostrophes
                // keeps a temp folder such as it's\ from ending the literal early.
                RunPowerShellElevated("& '" + path.Replace("'", "''") + "'");
            }
            finally
            {
                // Deleted in finally so the script body does not stay in temp after a failed or
                // cancelled elevation.
                TryDelete(path);
            }
        }

        /// <summary>
        /// Prepends the storage identity functions to CreateVhdTemplate, then fills placeholders by
        /// plain string replacement. Values embedded in single-quoted PowerShell literals have
        /// their apostrophes doubled, and requireExisting becomes the PowerShell literal $true or
        /// $false. A null move source becomes an empty string before normalising, and a null
        /// watchdog path falls back to the mount path with ".watch.ps1" appended.
        /// </summary>
        internal static string BuildCreateVhdScript(char letter, string vhdPath, int sizeMb, string stagedMountScript, string moveFromVhdPath = null, string stagedWatchdogScript = null, bool requireExisting = false)
        {
	            // __SETUPMOUNTANDVERIFY__ is replaced first, so any placeholder inside that
	            // inserted block is filled by the later replacements too.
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

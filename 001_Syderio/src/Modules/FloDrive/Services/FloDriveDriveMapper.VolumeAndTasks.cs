/*
 * Generates PowerShell text that sets up a scheduled desktop-update task and attaches, verifies
 * and letters a FloDrive disk image through a native helper, and manages a subst-based Flo drive
 * letter on the local machine. The generated scripts rely on names the embedding script must
 * provide, such as $vhdx, $letter, $i and $script:stage. Create runs Inspect first and branches on
 * its status. Create then cleans legacy network mappings, recreates the subst and calls
 * EnsurePersistence and EnsureFloLabel, finishing with a fresh Inspect so callers see the state
 * after the changes. Registry and shell work outside the subst itself is best-effort and swallows
 * its errors.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Syderio.Modules.FloDrive.Services;

public static partial class FloDriveDriveMapper
{
	internal static string BuildDesktopUpdateTaskXmlTemplate() => string.Concat(
		"<?xml version=\"1.0\" encoding=\"UTF-16\"?>",
		"<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">",
		"<RegistrationInfo>",
		"<Description>Installs a newer, signed Syderio without any Windows prompt. ",
		"Runs the updater under Program Files. The log is C:\\ProgramData\\Syderio\\DesktopUpdate\\update.log.</Description>",
		"</RegistrationInfo>",
		"<Triggers>",
		"<TimeTrigger><Repetition><Interval>PT15M</Interval></Repetition>",
		"<StartBoundary>2026-01-01T00:00:00</StartBoundary><Enabled>true</Enabled></TimeTrigger>",
		"<BootTrigger><Enabled>true</Enabled><Delay>PT3M</Delay></BootTrigger>",
		"</Triggers>",
		"<Principals><Principal id=\"Author\">",
		"<UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel>",
		"</Principal></Principals>",
		"<Settings>",
		"<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>",
		"<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>",
		"<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>",
		"<AllowHardTerminate>true</AllowHardTerminate>",
		"<StartWhenAvailable>true</StartWhenAvailable>",
		"<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>",
		"<IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd>",
		"<RestartOnIdle>false</RestartOnIdle></IdleSettings>",
		"<AllowStartOnDemand>true</AllowStartOnDemand>",
		"<Enabled>true</Enabled><Hidden>false</Hidden>",
		"<RunOnlyIfIdle>false</RunOnlyIfIdle><WakeToRun>false</WakeToRun>",
		"<ExecutionTimeLimit>PT1H</ExecutionTimeLimit>",
		"<Priority>7</Priority>",
		"</Settings>",
		"<Actions Context=\"Author\">",
		"<Exec><Command>powershell.exe</Command>",
		"<Arguments>@@ARGUMENTS@@</Arguments></Exec>",
		"</Actions>",
		"</Task>");

	/// <summary>
	/// Emits two PowerShell functions. Get-SyderioInstallDirectory prefers InstallLocation from
	/// either uninstall key, trimming a trailing backslash. It then tries a Syderio folder under
	/// each Program Files root that holds Syderio.exe, and returns $null if neither works.
	/// Register-SyderioDesktopUpdateTask refuses an empty folder, a missing updater script, or a
	/// script whose full path is not under a Program Files root. An existing task is kept only if
	/// its action, case-sensitive arguments, boot trigger and 15-minute time trigger all match, and
	/// a disabled one is re-enabled. Otherwise the task is rewritten with /F. Errors are caught and
	/// logged, never thrown.
	/// </summary>
	internal static string BuildDesktopUpdateTaskFunctions() => string.Join("\r\n",
		"function Get-SyderioInstallDirectory {",
		"  foreach ($uninstallKey in @('HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{F1D2A3B4-C5D6-7890-ABCD-EF1234567890}_is1', 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{F1D2A3B4-C5D6-7890-ABCD-EF1234567890}_is1')) {",
		"    try { $where = (Get-ItemProperty -LiteralPath $uninstallKey -ErrorAction Stop).InstallLocation; if (-not [string]::IsNullOrWhiteSpace($where)) { return $where.TrimEnd('\\') } } catch { }",
		"  }",
		"  foreach ($programFilesRoot in @(${env:ProgramFiles(x86)}, $env:ProgramFiles)) {",
		"    if ([string]::IsNullOrWhiteSpace($programFilesRoot)) { continue }",
		"    $candidate = Join-Path $programFilesRoot 'Syderio'",
		"    if (Test-Path -LiteralPath (Join-Path $candidate 'Syderio.exe')) { return $candidate }",
		"  }",
		"  return $null",
		"}",
		"function Register-SyderioDesktopUpdateTask([string]$appDir) {",
		"  try {",
		"    $duName = 'Syderio - Desktop Update'",
		"    if ([string]::IsNullOrWhiteSpace($appDir)) { L ($duName + ' task not set up: the Syderio folder was not found'); return }",
		"    $duScript = Join-Path $appDir 'DesktopUpdate\\Syderio-Desktop-Update.ps1'",
		"    if (-not (Test-Path -LiteralPath $duScript -PathType Leaf)) { L ($duName + ' task not set up: the updater script is missing (' + $duScript + ')'); return }",
		"    $duFull = [IO.Path]::GetFullPath($duScript)",
		"    $duRoots = @($env:ProgramFiles, ${env:ProgramFiles(x86)}) | Where-Object { $_ } | ForEach-Object { [IO.Path]::GetFullPath($_).TrimEnd('\\') + '\\' }",
		"    if (@($duRoots | Where-Object { $duFull.StartsWith($_, [StringComparison]::OrdinalIgnoreCase) }).Count -eq 0) { L ($duName + ' task not set up: the updater script is not under Program Files (' + $duFull + ')'); return }",
		"    $duArguments = '" + DesktopUpdateTaskArguments("").Replace("\"\"", "\"") + "' + $duFull + '\"'",
		"    $duTask = Get-ScheduledTask -TaskPath '\\' -TaskName $duName -ErrorAction SilentlyContinue",
		"    if ($null -ne $duTask) {",
		"      $duAction = @($duTask.Actions)[0]",
		"      $duTriggers = @($duTask.Triggers)",
		"      $duCurrent = ($null -ne $duAction) -and ($duAction.Execute -eq 'powershell.exe') -and ($duAction.Arguments -ceq $duArguments) -and",
		"        (@($duTriggers | Where-Object { $_.CimClass.CimClassName -eq 'MSFT_TaskBootTrigger' }).Count -ge 1) -and",
		"        (@($duTriggers | Where-Object { $_.CimClass.CimClassName -eq 'MSFT_TaskTimeTrigger' -and $_.Repetition.Interval -eq 'PT15M' }).Count -ge 1)",
		"      if ($duCurrent) {",
		"        if ([string]$duTask.State -eq 'Disabled') { Enable-ScheduledTask -TaskName $duName -TaskPath '\\' | Out-Null; L ($duName + ' task was disabled; enabled again') }",
		"        return",
		"      }",
		"    }",
		"    $duXml = '" + BuildDesktopUpdateTaskXmlTemplate().Replace("'", "''") + "'.Replace('@@ARGUMENTS@@', [Security.SecurityElement]::Escape($duArguments))",
		"    $duFile = [IO.Path]::GetTempFileName()",
		"    try {",
		"      [IO.File]::WriteAllText($duFile, $duXml, [Text.Encoding]::Unicode)",
		"      $duOutput = & schtasks.exe /Create /TN $duName /XML $duFile /F 2>&1",
		"      if ($LASTEXITCODE -ne 0) { L ($duName + ' task registration failed (schtasks exit ' + $LASTEXITCODE + '): ' + ($duOutput -join ' | ')); return }",
		"    } finally { Remove-Item -LiteralPath $duFile -Force -ErrorAction SilentlyContinue }",
		"    L ($duName + ' task registered (SYSTEM, every 15 minutes, at start-up and on demand)')",
		"  } catch { L ('Syderio - Desktop Update task could not be set up: ' + $_.Exception.Message) }",
		"}");

	/// <summary>
	/// A null directory defers discovery to the target machine through Get-SyderioInstallDirectory.
	/// A given one has trailing backslashes trimmed and apostrophes doubled for the single-quoted
	/// literal. For example, C:\Apps\O'Syd\ becomes 'C:\Apps\O''Syd'.
	/// </summary>
	internal static string BuildDesktopUpdateTaskSetup(string appDirectory) => string.Join("\r\n",
		BuildDesktopUpdateTaskFunctions(),
		appDirectory == null
			? "Register-SyderioDesktopUpdateTask (Get-SyderioInstallDirectory)"
			: "Register-SyderioDesktopUpdateTask '" + appDirectory.TrimEnd('\\').Replace("'", "''") + "'");

	// The watchdog side of the check-now request: create or repair the task, then start it once for
	// a waiting request.
	internal static string BuildWatchdogDesktopUpdateRepair() => string.Join("\r\n",
		"try {",
		BuildDesktopUpdateTaskFunctions(),
		"  Register-SyderioDesktopUpdateTask (Get-SyderioInstallDirectory)",
		// Start it only for a waiting request, and never while it is still running.
		"  $duRequest = '" + new Syderio.Services.DesktopUpdate.DesktopUpdatePaths(FloMachineDir).CheckRequestInbox.Replace("'", "''") + "'",
		"  if (Test-Path -LiteralPath $duRequest) {",
		"    Remove-Item -LiteralPath $duRequest -Force -ErrorAction SilentlyContinue",
		"    $duState = [string](Get-ScheduledTask -TaskPath '\\' -TaskName 'Syderio - Desktop Update' -ErrorAction SilentlyContinue).State",
		"    if ($duState -eq 'Ready') { & schtasks.exe /Run /TN 'Syderio - Desktop Update' | Out-Null; L 'a check was requested: the Desktop Update task was started' }",
		"  }",
		"} catch { L ('Desktop Update task check failed: ' + $_.Exception.Message) }");

	// FloDrive's direct route body: the storage service is not involved in mounting, attaching, mount points or the
	// label. The C# source is embedded in the executable and loaded with Add-Type.
	internal static string BuildDirectAttachFunctions()
	{
		// The helper's C# source travels as an embedded resource under this name. A missing
		// resource throws here instead of producing a script that would fail only when Add-Type
		// runs.
		using var stream = typeof(FloDriveDriveMapper).Assembly.GetManifestResourceStream("Syderio.Recovery.VirtDiskInterop.cs")
			?? throw new InvalidOperationException("The FloDrive direct attach source is missing.");
		// The whole source is read as text and wrapped in a single-quoted here-string, so
		// PowerShell expands nothing inside it. The closing '@ has to start its own line, hence
		// the CRLF before it. Each wrapper below calls Initialize-FloDirectAttach, which compiles
		// the type once per session and skips if it already exists. Wrappers rethrow the inner
		// exception so Test-FloAccessDeniedException sees the real UnauthorizedAccessException or
		// 0x80070005 HRESULT and not the invocation wrapper.
		using var reader = new StreamReader(stream);
		// Get-FloMountFailureDecision works as a table. For example, DirectRoute false with
		// AccessDenied true gives TryDirectAttach. DirectRoute true, AccessDenied true and stage
		// DirectVerify gives StopDenied. The same with stage Attach gives Retry.
		// Invoke-FloDirectMountAttempt leaves $script:floDirectExit at -1 unless it finishes with
		// 0, 3 for a letter held by another volume, or 15. It returns 15 only after five
		// verification failures on an image this run attached, and detaches that image first.
		// Test-FloDirectVolume demands a non-system GPT disk, one Basic Data partition, one
		// single-extent NTFS volume, a Flo or FloDrive label, and any saved serial.
		return "$floDirectAttachSource = @'\r\n" + reader.ReadToEnd() + "\r\n'@\r\n" +
@"$floDirectUnavailable = ''
function Initialize-FloDirectAttach {
  if ('Syderio.Shared.FloDriveDirectVolume' -as [type]) { return }
  try { Add-Type -TypeDefinition $floDirectAttachSource -ErrorAction Stop }
  catch {
    $script:floDirectUnavailable = ('Windows PowerShell could not load the direct route helper: ' + $_.Exception.Message)
    throw $script:floDirectUnavailable
  }
}
function Test-FloAccessDeniedException($ex) {
  if ($null -eq $ex) { return $false }
  if ($ex -is [UnauthorizedAccessException]) { return $true }
  if (('0x{0:X8}' -f ($ex.HResult -band 0xffffffff)) -eq '0x80070005') { return $true }
  if ($ex.GetType().FullName -eq 'Microsoft.Management.Infrastructure.CimException') {
    try { return (([string]$ex.NativeErrorCode -eq 'AccessDenied') -or ([string]$ex.MessageId -match '\AHRESULT\s*0x80070005\z')) } catch { }
  }
  return $false
}
function Get-FloMountFailureDecision([string]$FailedStage, [bool]$AccessDenied, [bool]$DirectRoute, [bool]$HelperUnavailable) {
  # The direct route helper could not be loaded (for example a policy blocks Add-Type): treated as both routes denied.
  if ($DirectRoute -and $HelperUnavailable) { return 'StopUnavailable' }
  # A direct step was denied too: stop this run (the watchdog tries again next minute).
  if ($DirectRoute -and $AccessDenied -and $FailedStage -like 'Direct*') { return 'StopDenied' }
  # The storage service refused at any step: use the direct route for the rest of this run.
  if ($AccessDenied -and -not $DirectRoute) { return 'TryDirectAttach' }
  return 'Retry'
}
function Throw-FloDirectInner($record) {
  if ($record.Exception.InnerException) { throw $record.Exception.InnerException }
  throw $record.Exception
}
function Invoke-FloDirectAttach([string]$path) {
  Initialize-FloDirectAttach
  try { return [Syderio.Shared.FloDriveVirtDisk]::AttachWithoutLetter($path) } catch { Throw-FloDirectInner $_ }
}
function Invoke-FloFindAttached([string]$path) {
  Initialize-FloDirectAttach
  try { return [string][Syderio.Shared.FloDriveVirtDisk]::FindAttachedPhysicalPath($path) } catch { Throw-FloDirectInner $_ }
}
function Invoke-FloDirectDetach([string]$path) {
  Initialize-FloDirectAttach
  try { [Syderio.Shared.FloDriveVirtDisk]::Detach($path) } catch { Throw-FloDirectInner $_ }
}
function Get-FloDirectDiskLayout([int]$DiskNumber) {
  Initialize-FloDirectAttach
  try { return [Syderio.Shared.FloDriveDirectVolume]::GetDiskLayout($DiskNumber) } catch { Throw-FloDirectInner $_ }
}
function Get-FloDirectVolumesOnDisk([int]$DiskNumber) {
  Initialize-FloDirectAttach
  try { return @([Syderio.Shared.FloDriveDirectVolume]::GetVolumesOnDisk($DiskNumber)) } catch { Throw-FloDirectInner $_ }
}
function Get-FloDirectSystemDiskNumbers {
  Initialize-FloDirectAttach
  $systemDrive = [string]$env:SystemDrive; if ([string]::IsNullOrWhiteSpace($systemDrive)) { $systemDrive = 'C:' }
  try { return @([Syderio.Shared.FloDriveDirectVolume]::GetDiskNumbersOfVolume('\\.\' + $systemDrive.TrimEnd('\'))) } catch { Throw-FloDirectInner $_ }
}
function Get-FloDirectVolumeInfo([string]$VolumeName) {
  Initialize-FloDirectAttach
  try { return [Syderio.Shared.FloDriveDirectVolume]::GetVolumeInfo($VolumeName) } catch { Throw-FloDirectInner $_ }
}
function Get-FloDirectLetterOwner([string]$Letter) {
  Initialize-FloDirectAttach
  try { return [string][Syderio.Shared.FloDriveDirectVolume]::GetLetterOwner($Letter) } catch { Throw-FloDirectInner $_ }
}
function Get-FloDirectMountPoints([string]$VolumeName) {
  Initialize-FloDirectAttach
  try { return @([Syderio.Shared.FloDriveDirectVolume]::GetMountPoints($VolumeName)) } catch { Throw-FloDirectInner $_ }
}
function Set-FloDirectMountPoint([string]$MountPoint, [string]$VolumeName) {
  Initialize-FloDirectAttach
  try { [Syderio.Shared.FloDriveDirectVolume]::SetMountPoint($MountPoint, $VolumeName) } catch { Throw-FloDirectInner $_ }
}
function Remove-FloDirectMountPoint([string]$MountPoint) {
  Initialize-FloDirectAttach
  try { [Syderio.Shared.FloDriveDirectVolume]::RemoveMountPoint($MountPoint) } catch { Throw-FloDirectInner $_ }
}
function Set-FloDirectLabel([string]$Root, [string]$Label) {
  Initialize-FloDirectAttach
  try { [Syderio.Shared.FloDriveDirectVolume]::SetLabel($Root, $Label) } catch { Throw-FloDirectInner $_ }
}
function Get-FloDirectSavedState {
  $statePath = 'C:\ProgramData\Syderio\flodrive.json'
  if (-not (Test-Path -LiteralPath $statePath -PathType Leaf)) { return $null }
  return (Get-Content -LiteralPath $statePath -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop)
}
function Assert-FloDirectSavedSerial([uint32]$Serial) {
  # Same rules as Assert-SavedFloVolumeSerial, with the serial read by GetVolumeInformation.
  $state = Get-FloDirectSavedState
  if ($null -eq $state) { return }
  if ([string]$state.mode -ne 'vhdx' -or [string]$state.letter -ne $letter) { throw 'Protected FloDrive state does not describe this mount.' }
  if ([IO.Path]::GetFullPath([string]$state.vhdPath) -ne [IO.Path]::GetFullPath($vhdx)) { throw 'Protected FloDrive state names a different image.' }
  $expected = ([string]$state.volumeSerial).Trim()
  if ([string]::IsNullOrWhiteSpace($expected)) { return }
  if ($expected -notmatch '^[0-9A-Fa-f]{8}$') { throw 'Protected FloDrive state has a malformed volume serial.' }
  if (-not [string]::Equals(('{0:X8}' -f $Serial), $expected, [StringComparison]::OrdinalIgnoreCase)) { throw 'The verified FloDrive volume serial differs from protected state.' }
}
function Test-FloDirectVolume([string]$DevicePath) {
  # The storage route's FloDrive verification, step by step, through the direct route.
  $diskNumber = Get-FloImageDiskNumber ([pscustomobject]@{ Attached = $true; DevicePath = $DevicePath })
  if (@(Get-FloDirectSystemDiskNumbers) -contains $diskNumber) { throw 'The attached image resolved to the Windows system disk.' }
  $layout = Get-FloDirectDiskLayout $diskNumber
  if ($null -eq $layout -or [string]$layout.Style -cne 'GPT') { throw 'The FloDrive image disk is not confirmed as GPT.' }
  $basicDataType = [guid]'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'
  $data = @(@($layout.Partitions) | Where-Object { $null -ne $_ -and [guid]$_.Type -eq $basicDataType })
  if ($data.Count -ne 1) { throw 'The FloDrive image does not contain exactly one safe Basic Data GPT partition.' }
  $volumes = @(@(Get-FloDirectVolumesOnDisk $diskNumber) | Where-Object { $null -ne $_ -and [long]$_.Offset -eq [long]$data[0].Offset })
  if ($volumes.Count -ne 1) { throw 'The FloDrive data partition does not resolve to exactly one volume.' }
  if ([int]$volumes[0].ExtentCount -ne 1) { throw 'The FloDrive volume spans more than one disk extent.' }
  $volumeName = [string]$volumes[0].VolumeName
  $info = Get-FloDirectVolumeInfo $volumeName
  if ([string]$info.FileSystem -ine 'NTFS') { throw 'The FloDrive data volume is not NTFS.' }
  $label = [string]$info.Label
  if ($label -ine 'FloDrive' -and $label -ine 'Flo') { throw 'The NTFS volume does not have the FloDrive or legacy Flo label.' }
  Assert-FloDirectSavedSerial ([uint32]$info.Serial)
  return [pscustomobject]@{ DiskNumber = $diskNumber; VolumeName = $volumeName; Label = $label; Serial = ('{0:X8}' -f [uint32]$info.Serial) }
}
function Undo-FloDirectAttach {
  try { Invoke-FloDirectDetach $vhdx; L 'direct route: detached the image this run attached, because it did not pass FloDrive verification' }
  catch { L ('direct route: could not detach the image this run attached: ' + $_.Exception.Message) }
}
function Add-FloDirectAccessPath([string]$VolumeName) {
  # The C:\Flo folder path, as the storage route adds it. A failure here never stops the mount.
  try {
    $ap = 'C:\Flo'
    $script:stage = 'DirectAccessPath'
    if (-not (@(Get-FloDirectMountPoints $VolumeName) -contains ($ap + '\'))) {
      if (-not (Test-Path -LiteralPath $ap)) { New-Item -ItemType Directory -Path $ap -Force | Out-Null }
      if (-not (Get-ChildItem -LiteralPath $ap -Force -ErrorAction SilentlyContinue | Select-Object -First 1)) {
        Set-FloDirectMountPoint ($ap + '\') $VolumeName
        L 'direct route: C:\Flo access path added'
      } else { L 'C:\Flo exists and is not empty - access path skipped' }
    }
  } catch { L ('direct route: C:\Flo access path skipped: ' + $_.Exception.Message) }
}
function Invoke-FloDirectMountAttempt {
  # Sets $script:floDirectExit: -1 = try again next round, otherwise the script's exit code.
  $script:floDirectExit = -1
  $script:stage = 'DirectAttach-VirtDisk'
  $attach = Invoke-FloDirectAttach $vhdx
  $devicePath = [string]$attach.DevicePath
  if ([bool]$attach.AttachedNow) { $script:floDirectAttachedByUs = $true; L ('direct route: attach succeeded: ' + $devicePath) }
  else { L ('direct route: the image is already attached: ' + $devicePath) }
  Start-Sleep -Seconds 1
  $script:stage = 'DirectVerify'
  try { $volume = Test-FloDirectVolume $devicePath }
  catch {
    # A denial or an unloadable helper is not a verification result: the main loop decides.
    if ((Test-FloAccessDeniedException $_.Exception) -or -not [string]::IsNullOrEmpty($script:floDirectUnavailable)) { throw }
    $script:floDirectVerifyFailures++
    L ('direct route: FloDrive verification failed (' + $script:floDirectVerifyFailures + ' of 5): ' + $_.Exception.Message)
    if ($script:floDirectAttachedByUs -and $script:floDirectVerifyFailures -ge 5) {
      Undo-FloDirectAttach
      L 'SUMMARY: Q FAILED: the FloDrive image attached by the direct route did not pass FloDrive verification; it was detached and got no drive letter'
      $script:floDirectExit = 15
    }
    return
  }
  L ('direct route: verified the FloDrive volume ' + $volume.VolumeName + ' on disk ' + $volume.DiskNumber + ' (label ' + $volume.Label + ', serial ' + $volume.Serial + ')')
  $script:stage = 'DirectLetter-Check'
  $owner = Get-FloDirectLetterOwner $letter
  if (-not [string]::IsNullOrEmpty($owner) -and -not [string]::Equals($owner, $volume.VolumeName, [StringComparison]::OrdinalIgnoreCase)) {
    L ('direct route: ' + $letter + ': is held by ' + $owner)
    L 'Q conflict: drive letter belongs to another disk'
    L 'SUMMARY: Q FAILED: the drive letter belongs to another disk'
    $script:floDirectExit = 3
    return
  }
  if ([string]::IsNullOrEmpty($owner)) {
    $script:stage = 'DirectLetter-Set'
    Set-FloDirectMountPoint ($letter + ':\') $volume.VolumeName
    L ('direct route: ' + $letter + ': assigned')
  }
  $script:stage = 'DirectLetter-Tidy'
  foreach ($mountPoint in @(Get-FloDirectMountPoints $volume.VolumeName)) {
    if ([string]$mountPoint -match '^[A-Za-z]:\\$' -and -not [string]::Equals([string]$mountPoint, ($letter + ':\'), [StringComparison]::OrdinalIgnoreCase)) {
      Remove-FloDirectMountPoint ([string]$mountPoint)
      L ('direct route: removed the extra letter ' + $mountPoint)
    }
  }
  if ($volume.Label -eq 'Flo') { $script:stage = 'DirectLabel'; Set-FloDirectLabel ($letter + ':\') 'FloDrive'; L 'direct route: volume renamed to FloDrive' }
  Add-FloDirectAccessPath $volume.VolumeName
  $script:stage = 'DirectLetter-Verify'
  if ([string]::Equals((Get-FloDirectLetterOwner $letter), $volume.VolumeName, [StringComparison]::OrdinalIgnoreCase)) {
    L 'mount successful; route=direct attach'
    L ('SUMMARY: Q ready after attempt ' + ($i + 1) + ' (direct route)')
    $script:floDirectExit = 0
  }
}
function Get-FloDriveProbeDirect {
  # Watchdog probe through the direct route, read only: never attaches, never sets a letter.
  try {
    $owner = Get-FloDirectLetterOwner $letter
    if ([string]::IsNullOrEmpty($owner)) { return 'Missing' }
    $devicePath = Invoke-FloFindAttached $vhdx
    if ([string]::IsNullOrWhiteSpace($devicePath)) { return 'Foreign' }
    $volume = Test-FloDirectVolume $devicePath
    if (-not [string]::Equals($owner, $volume.VolumeName, [StringComparison]::OrdinalIgnoreCase)) { return 'Foreign' }
    if ($volume.Label -ne 'FloDrive') { return 'Foreign' }
    $state = Get-FloDirectSavedState
    if ($null -eq $state -or [string]::IsNullOrWhiteSpace([string]$state.volumeSerial)) { L 'protected machine state has no volume serial'; return 'Foreign' }
    return 'Healthy'
  } catch { L ('direct route probe failed: ' + $_.Exception.Message); return 'Uncertain' }
}";
	}

	/// <summary>
	/// Accepts the current label and the legacy "Flo" label, ignoring case. A null label matches
	/// neither.
	/// </summary>
	internal static bool IsFloVolumeLabel(string label) =>
		string.Equals(label, FloDriveLabel, StringComparison.OrdinalIgnoreCase) ||
		string.Equals(label, "Flo", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Only reads state, and the order of checks decides the status. A subst onto the expected
	/// folder gives Mapped. An expected network mapping gives Needs repair, while any other network
	/// mapping or subst gives Mapped elsewhere. A letter that exists for any other reason gives In
	/// use. Only a free letter reports Ready or Backing folder missing.
	/// </summary>
	public static FloDriveMappingStatus Inspect(char letter, string backingPath)
	{
		// Upper-casing makes the subst dictionary lookup and the root string agree, so 'q' and 'Q'
		// both give the root "Q:\".
		letter = char.ToUpperInvariant(letter);
		// Normalised once here so every PathsEqual comparison below sees the same form of the
		// backing path.
		backingPath = NormalisePath(backingPath);
		string root = $"{letter}:\\";
		// Read once and used by two branches, the expected-subst check first and the foreign-subst
		// check after the network checks.
		var localMappings = ReadSubstMappings();

		// A subst onto the expected folder wins even if a network mapping is also recorded for the
		// letter.
		if (localMappings.TryGetValue(letter, out string? expectedSubst) &&
			PathsEqual(expectedSubst, backingPath))
		{
			return new(
				letter,
				backingPath,
				IsMapped: true,
				IsMappedToExpectedPath: true,
				BackingPathExists: false,
				CurrentTarget: expectedSubst,
				Status: "Mapped",
				Message: $"{root} is your Flo drive — files download when you open them. It appears under " +
				 $"\"Devices and drives\" as your {letter}: drive (Windows shows subst drives with the " +
				 "host disk's name, not \"Flo\").");
		}

		// Network mappings are consulted only after the expected-subst case has been ruled out.
		string current = ReadCurrentNetworkMapping(letter);
		// An old-style network mapping to the Flo share counts as mapped but not as expected,
		// which lets Create replace it.
		if (IsExpectedRemotePath(current))
		{
			return new(
				letter,
				backingPath,
				IsMapped: true,
				IsMappedToExpectedPath: false,
				BackingPathExists: Directory.Exists(backingPath),
				CurrentTarget: current,
				Status: "Needs repair",
				Message: $"{root} uses the OLD network mapping — files won't download when you open them. " +
				         "Run Create/repair to switch it to a local drive so on-demand opening works.");
		}

		// Any other non-empty network target belongs to something else and is reported without
		// change.
		if (!string.IsNullOrWhiteSpace(current))
		{
			return new(
				letter,
				backingPath,
				IsMapped: true,
				IsMappedToExpectedPath: false,
				BackingPathExists: false,
				CurrentTarget: current,
				Status: "Mapped elsewhere",
				Message: $"{root} is a mapped drive pointing to {current}.");
		}

		// A subst on this letter that points at another folder.
		if (localMappings.TryGetValue(letter, out string? currentSubst))
		{
			return new(
				letter,
				backingPath,
				IsMapped: true,
				IsMappedToExpectedPath: false,
				BackingPathExists: false,
				CurrentTarget: currentSubst,
				Status: "Mapped elsewhere",
				Message: $"{root} is a substituted drive pointing to {currentSubst}.");
		}

		// DriveInfo names use the "Q:\" form, matching root. Directory.Exists also catches a
		// letter that resolves but is absent from the drive list.
		bool driveInUse = DriveInfo.GetDrives().Any(d => string.Equals(d.Name, root, StringComparison.OrdinalIgnoreCase)) ||
			 Directory.Exists(root);
		if (driveInUse)
		{
			return new(
				letter,
				backingPath,
				IsMapped: false,
				IsMappedToExpectedPath: false,
				BackingPathExists: false,
				CurrentTarget: "",
				Status: "In use",
				Message: $"{root} already exists and is not a FloDrive mapping.");
		}

		// Only a free letter reaches here, so the status hinges on whether the backing folder
		// exists.
		bool backingExists = Directory.Exists(backingPath);
		return new(
			letter,
			backingPath,
			IsMapped: false,
			IsMappedToExpectedPath: false,
			BackingPathExists: backingExists,
			CurrentTarget: "",
			Status: backingExists ? "Ready" : "Backing folder missing",
			Message: backingExists
				? $"{root} can be created as your Flo drive over {backingPath}."
				: $"Create or choose the local backing folder first: {backingPath}");
	}

	/// <summary>
	/// Returns the status after its work. Foreign mappings come back unchanged, and an already
	/// correct mapping only gets its repair steps.
	/// </summary>
	public static FloDriveMappingStatus Create(char letter, string backingPath)
	{
		letter = char.ToUpperInvariant(letter);
		backingPath = NormalisePath(backingPath);
		// Creating the folder first means the existence check below normally passes.
		// CreateDirectory does nothing if the folder is already there.
		Directory.CreateDirectory(backingPath);

		// The branches below act on this snapshot, taken after the folder exists.
		FloDriveMappingStatus status = Inspect(letter, backingPath);
		// Repair path: a correct mapping still gets legacy cleanup, the label and persistence on
		// every pass.
		if (status.IsMappedToExpectedPath)
		{
			CleanupLegacyNetworkArtifacts(letter);
			EnsureFloLabel(letter);
			EnsurePersistence(letter, backingPath);
			return Inspect(letter, backingPath);
		}

		// A mapping that isn't Flo's own network drive is someone else's and is never replaced.
		if (status.IsMapped && !IsFloNetworkDrive(letter))
			return status;

		// Creating the folder may have failed without throwing, so the check is repeated before
		// subst is used.
		if (!Directory.Exists(backingPath)) return status;

		// Removes Flo-shaped or broken SMB mappings so the letter is free for subst.
		CleanupLegacyNetworkArtifacts(letter);

		// An existing subst for the letter is removed before the new one is made.
		if (ReadSubstMappings().ContainsKey(letter))
		{
			// The removal's result is ignored, because a later subst fails anyway if the letter is
			// still taken.
			TryRunCommand("cmd.exe", $"/c subst {letter}: /D", out _);
		}

		// The path is double-quoted so folders with spaces survive cmd parsing.
		RunCommand("cmd.exe", $"/c subst {letter}: \"{backingPath}\"");
		EnsurePersistence(letter, backingPath);
		EnsureFloLabel(letter);
		return Inspect(letter, backingPath);
	}

	// Makes the Flo mapping permanent across reboots: the DOS Devices key
	// persists the drive letter (this runs on every Create/repair pass, not
	// only when creating); the DriveIcons label makes Explorer show
	// "FloDrive"; a legacy Flo share over the backing folder is removed.
	private static void EnsurePersistence(char letter, string backingPath)
	{
		// Upper-cased so the DOS Devices value name and the DriveIcons key match those written
		// elsewhere.
		letter = char.ToUpperInvariant(letter);
		// The value the DOS Devices key must hold for this letter, compared case-insensitively
		// below.
		string expectedTarget = BuildPersistentSubstTarget(backingPath);
		// Skips the elevated run only when the persistent value already matches and no local share
		// points at the backing folder. A null share path becomes "", which never equals a real
		// folder.
		if (string.Equals(ReadPersistentSubstMapping(letter), expectedTarget,
				StringComparison.OrdinalIgnoreCase)
			&& !PathsEqual(ReadLocalSharePath() ?? "", backingPath))
		{
			return; // already persistent and no legacy share to remove — avoid a redundant elevated prompt
		}

		// Each backslash in the key path is doubled before it is placed in the generated script,
		// as in the icon path below.
		string dd = DosDevicesKey.Replace("\\", "\\\\");
		// Apostrophes in the target are escaped, because it lands inside a single-quoted
		// PowerShell literal.
		string escapedTarget = EscapePowerShellSingleQuoted(expectedTarget);
		string icon = $@"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\{letter}\\DefaultLabel";
		try
		{
			// One elevated script does three things: it writes the "Q:" value under DOS Devices if
			// that key opens, sets the HKLM DriveIcons label, and deletes the Flo share only when
			// its path equals the backing folder. Stop makes each failure terminate the script.
			// Any exception is swallowed and the next repair pass tries again.
			RunPowerShellElevated(
				"$ErrorActionPreference='Stop'; " +
				$@"$dd=[Microsoft.Win32.Registry]::LocalMachine.OpenSubKey('{dd}', $true); if($dd){{ " +
				$@"$dd.SetValue('{letter}:', '{escapedTarget}', [Microsoft.Win32.RegistryValueKind]::String); $dd.Close() }}; " +
				$@"$ic=[Microsoft.Win32.Registry]::LocalMachine.CreateSubKey('{icon}'); if($ic){{ " +
				$@"$ic.SetValue('', '{FloDriveLabel}', [Microsoft.Win32.RegistryValueKind]::String); $ic.Close() }}; " +
				@"$s=Get-SmbShare -Name 'Flo' -ErrorAction SilentlyContinue; " +
				$@"if($s -and $s.Path -eq '{EscapePowerShellSingleQuoted(backingPath)}'){{ Remove-SmbShare -Name 'Flo' -Force -ErrorAction SilentlyContinue }}");
		}
		catch
		{
			// best-effort: retried on each repair pass
		}
	}

	// Explorer's cosmetic label for the drive: drives already mapped get
	// relabelled on the next repair pass.
	public static void EnsureFloLabel(char letter)
	{
		// Upper-cased so the DriveIcons key matches the one EnsurePersistence writes.
		letter = char.ToUpperInvariant(letter);
		string icon = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\{letter}\DefaultLabel";

		// HKLM, which is what Explorer reads for every user, including at
		// every logon.
		try
		{
			using RegistryKey? key = Registry.LocalMachine.CreateSubKey(icon);
			// CreateSubKey may return null, so the null-conditional skips the write. Failures, for
			// example without write access to HKLM, are swallowed.
			key?.SetValue("", FloDriveLabel, RegistryValueKind.String);
		}
		catch
		{
			// best-effort cosmetic
		}

		// The current user's HKCU too, so the rename shows immediately
		// without a logon refresh.
		try
		{
			using RegistryKey? key = Registry.CurrentUser.CreateSubKey(icon);
			// The same label is written for the current user.
			key?.SetValue("", FloDriveLabel, RegistryValueKind.String);
		}
		catch
		{
			// best-effort cosmetic
		}

		// The icon is set before the shell is notified, so one refresh picks up both the label and
		// the icon.
		SetFloDriveIcon(letter);
		NotifyShell($"{letter}:\\");
	}

	// Explorer's icon for the drive, under the same keys as the label: the Flo logo once it is
	// deployed to ProgramData. A mapping made before the icon deployed gets it on the next repair pass.
	private static void SetFloDriveIcon(char letter)
	{
		// Upper-cased so the DefaultIcon key sits beside the label's DefaultLabel key.
		letter = char.ToUpperInvariant(letter);
		// Tries to copy the logo to its ProgramData location first. The File.Exists check below is
		// what decides whether an icon is written.
		EnsureFloIconDeployed();
		// If the logo isn't there, no key is written and any earlier value stays.
		if (!File.Exists(FloIcoPath)) return; // Windows falls back to its drive icon
		// The path is quoted for spaces, followed by icon index 0 in the file.
		string value = $"\"{FloIcoPath}\",0";
		string icon = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\{letter}\DefaultIcon";
		try
		{
			using RegistryKey? key = Registry.LocalMachine.CreateSubKey(icon);
			// Written under HKLM and HKCU like the label, each write best-effort on its own.
			key?.SetValue("", value, RegistryValueKind.String);
		}
		catch
		{
			// best-effort cosmetic
		}
		try
		{
			using RegistryKey? key = Registry.CurrentUser.CreateSubKey(icon);
			key?.SetValue("", value, RegistryValueKind.String);
		}
		catch
		{
			// best-effort cosmetic
		}
	}

	// Removes stale SMB mappings on the letter — only mappings that are
	// definitively Flo-shaped (the Flo share, or the FloDriveLocal share
	// of the transition period) or broken (Status != OK). A healthy
	// mapping pointing anywhere other than Flo is left alone: never
	// destroy the customer's own drive mappings.
	internal static string BuildLegacySmbCleanupCommand(char letter)
	{
		// Builds the local path "Q:" from the letter, upper-cased.
		string lp = $"{char.ToUpperInvariant(letter)}:";
		// The C# "\\" becomes one backslash, so PowerShell matches '*\Flo' and '*\FloDriveLocal'.
		// For example, \\host\Flo is removed but \\host\Flow is kept unless its status isn't OK.
		// One matching entry removes the mapping for the whole letter, and -UpdateProfile removes
		// the persistent entry too.
		return $"$m = Get-SmbMapping -LocalPath '{lp}' -ErrorAction SilentlyContinue; " +
			$"if ($m) {{ foreach ($x in $m) {{ if ($x.RemotePath -like '*\\Flo' -or $x.RemotePath -like '*\\FloDriveLocal' -or $x.Status -ne 'OK') {{ " +
			$"Remove-SmbMapping -LocalPath '{lp}' -Force -UpdateProfile -ErrorAction SilentlyContinue }} }} }}";
	}
}

/*
 * Generates PowerShell script text for FloDrive maintenance, and manages the subst-based drive
 * letter from C#. The Build* methods return fragments that a caller joins into a larger script.
 * Embedded C# interop sources are compiled in with Add-Type. The Desktop Update task functions
 * serve both the one-off setup and the watchdog repair, which registers the task again on each
 * pass. The direct attach functions read $vhdx, $letter, $i and $script:stage without assigning
 * them, so the enclosing script must define those names first. Inspect classifies the current
 * state of a letter; Create acts on that result, refreshes persistence and the Explorer label, and
 * then inspects again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Syderio.Modules.FloDrive.Services
{
    public static partial class FloDriveDriveMapper
    {
        // The named-mutex interop source is embedded as a resource and loaded by the script.
        internal static string BuildCoordinationMutexFunctions()
        {
            using Stream stream = typeof(FloDriveDriveMapper).Assembly
                .GetManifestResourceStream("Syderio.Recovery.MutexInterop.cs")
                ?? throw new InvalidOperationException("The FloDrive mutex compatibility source is missing.");
            using StreamReader reader = new(stream);
            // The source sits in a single-quoted here-string, whose opening @' and closing '@ must
            // each sit at a line boundary, hence the CRLFs around ReadToEnd. The -as [type] test
            // skips Add-Type once the type exists in the session. Open-FloCoordinationMutex first
            // tries to open an existing mutex with Synchronize and Modify, the rights needed to
            // wait on it and release it. Otherwise it creates one whose access list blocks
            // inheritance and grants full control only to the two listed SIDs. SetSharedIntegrity
            // runs only when this call created the mutex, and a throw there disposes it before
            // rethrowing.
            return "if (-not ('Syderio.Shared.FloDriveMutexInterop' -as [type])) {\r\nAdd-Type -TypeDefinition @'\r\n"
                + reader.ReadToEnd()
                + "\r\n'@ -ErrorAction Stop\r\n}\r\n"
                + "function Open-FloCoordinationMutex([string]$name) {\n"
                + "  $required = [Security.AccessControl.MutexRights]::Synchronize -bor [Security.AccessControl.MutexRights]::Modify\n"
                + "  $existing = $null\n"
                + "  if ([Threading.Mutex]::TryOpenExisting($name,$required,[ref]$existing)) { return $existing }\n"
                + "  $security = [Security.AccessControl.MutexSecurity]::new()\n"
                + "  $security.SetAccessRuleProtection($true,$false)\n"
                + "  foreach ($sidText in @('S-1-5-18','S-1-5-32-544')) {\n"
                + "    $sid = [Security.Principal.SecurityIdentifier]::new($sidText)\n"
                + "    $security.AddAccessRule([Security.AccessControl.MutexAccessRule]::new($sid,[Security.AccessControl.MutexRights]::FullControl,[Security.AccessControl.AccessControlType]::Allow))\n"
                + "  }\n"
                + "  $created = $false\n"
                + "  $mutex = [Threading.Mutex]::new($false,$name,[ref]$created,$security)\n"
                + "  try {\n"
                + "    if ($created) { [Syderio.Shared.FloDriveMutexInterop]::SetSharedIntegrity($mutex.SafeWaitHandle) }\n"
                + "    return $mutex\n"
                + "  } catch { $mutex.Dispose(); throw }\n"
                + "}";
        }

        // The Syderio Desktop Update task. Registration is idempotent and never
        // throws: a failure is logged and the script carries on.
        internal static string DesktopUpdateTaskArguments(string scriptPath)
        {
            // Must match exactly: the check compares it and otherwise rewrites the task.
            return "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
        }

        /// <summary>
        /// The task runs as S-1-5-18 at the highest run level. It fires on a 15 minute repetition
        /// and three minutes after boot, ignores a new start while an instance runs, and has a one
        /// hour limit. The XML declares UTF-16, so the register function writes the file with
        /// Unicode encoding. It also doubles apostrophes to embed the template in a single-quoted
        /// literal. The register check expects exactly a PT15M time trigger and a boot trigger, so
        /// changing triggers here means changing that check too.
        /// </summary>
        internal static string BuildDesktopUpdateTaskXmlTemplate()
        {
            // @@ARGUMENTS@@ is replaced by the script with the XML-escaped arguments.
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>"
                   + "<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">"
                   + "<RegistrationInfo><Description>Installs a newer, signed Syderio without any Windows prompt. Runs the updater under Program Files. The log is C:\\ProgramData\\Syderio\\DesktopUpdate\\update.log.</Description></RegistrationInfo>"
                   + "<Triggers><TimeTrigger><Repetition><Interval>PT15M</Interval></Repetition><StartBoundary>2026-01-01T00:00:00</StartBoundary><Enabled>true</Enabled></TimeTrigger><BootTrigger><Enabled>true</Enabled><Delay>PT3M</Delay></BootTrigger></Triggers>"
                   + "<Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>"
                   + "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable><IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings><AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><RunOnlyIfIdle>false</RunOnlyIfIdle><WakeToRun>false</WakeToRun><ExecutionTimeLimit>PT1H</ExecutionTimeLimit><Priority>7</Priority></Settings>"
                   + "<Actions Context=\"Author\"><Exec><Command>powershell.exe</Command><Arguments>@@ARGUMENTS@@</Arguments></Exec></Actions></Task>";
        }

        /// <summary>
        /// Builds Get-SyderioInstallDirectory and Register-SyderioDesktopUpdateTask. The registry
        /// uninstall entries are tried before the Program Files folders. A Program Files folder
        /// counts only if it holds Syderio.exe. If nothing is found, the result is $null, and
        /// registration logs and returns.
        /// </summary>
        internal static string BuildDesktopUpdateTaskFunctions()
        {
            // Both uninstall keys name the same product entry, read from the WOW6432Node view
            // first; a read error is swallowed and the next source is tried. Register normalises
            // each Program Files root to end in one backslash before the prefix test, so
            // 'C:\Program Files' becomes 'C:\Program Files\' and a script under 'C:\Program
            // FilesX\...' is refused. The argument literal comes from
            // DesktopUpdateTaskArguments(''): its trailing "" becomes one ", then the full path
            // and a closing quote are appended. An existing task is kept only when the
            // case-sensitive argument match and both triggers hold; otherwise schtasks /Create /F
            // overwrites it.
            return string.Join("\r\n", new[] {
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
                "    $duArguments = '" + DesktopUpdateTaskArguments(string.Empty).Replace("\"\"", "\"") + "' + $duFull + '\"'",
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
                "}"});
        }

        // The functions plus the registration call; without a directory the
        // install directory is looked up.
        internal static string BuildDesktopUpdateTaskSetup(string? appDirectory)
            => BuildDesktopUpdateTaskFunctions() + "\r\n"
               + (appDirectory is null
                   ? "Register-SyderioDesktopUpdateTask (Get-SyderioInstallDirectory)"
                   : "Register-SyderioDesktopUpdateTask '" + appDirectory.TrimEnd('\\').Replace("'", "''") + "'");

        // Watchdog repair: keeps the task registered and starts it when a check
        // was requested through the request inbox file.
        internal static string BuildWatchdogDesktopUpdateRepair()
        {
            // Runs on every watchdog pass, so a task that was removed, altered or disabled is put
            // back first. The request file path is fixed when this text is built, with apostrophes
            // doubled for the literal. The file is deleted before the task state is read, so a
            // request is consumed even when the task is not Ready, for example while it is already
            // running, and no start happens for it. Only the Ready state triggers schtasks /Run,
            // which avoids starting a second instance.
            return string.Join("\r\n", new[] {
                "try {",
                BuildDesktopUpdateTaskFunctions(),
                "  Register-SyderioDesktopUpdateTask (Get-SyderioInstallDirectory)",
                "  $duRequest = '" + new Syderio.Services.DesktopUpdate.DesktopUpdatePaths(FloMachineDir).CheckRequestInbox.Replace("'", "''") + "'",
                "  if (Test-Path -LiteralPath $duRequest) {",
                "    Remove-Item -LiteralPath $duRequest -Force -ErrorAction SilentlyContinue",
                "    $duState = [string](Get-ScheduledTask -TaskPath '\\' -TaskName 'Syderio - Desktop Update' -ErrorAction SilentlyContinue).State",
                "    if ($duState -eq 'Ready') { & schtasks.exe /Run /TN 'Syderio - Desktop Update' | Out-Null; L 'a check was requested: the Desktop Update task was started' }",
                "  }",
                "} catch { L ('Desktop Update task check failed: ' + $_.Exception.Message) }"});
        }

        // The direct attach route, used when the storage service refuses.
        // The C# helper source is embedded as a resource.
        internal static string BuildDirectAttachFunctions()
        {
            using Stream stream = typeof(FloDriveDriveMapper).Assembly
                .GetManifestResourceStream("Syderio.Recovery.VirtDiskInterop.cs")
                ?? throw new InvalidOperationException("The FloDrive direct attach source is missing.");
            using StreamReader reader = new(stream);
            // Initialize-FloDirectAttach compiles the helper on first use and stores a load
            // failure in $floDirectUnavailable. A later catch rethrows on that flag instead of
            // counting a verification failure. Throw-FloDirectInner rethrows the inner exception,
            // so Test-FloAccessDeniedException sees the real error and compares its HResult,
            // masked to 32 bits, with 0x80070005. Decision example: stage 'DirectVerify', denied,
            // direct route on gives StopDenied; the same denial with the direct route off gives
            // TryDirectAttach. Invoke-FloDirectMountAttempt leaves floDirectExit at -1 unless it
            // reaches success (0), a letter owned by another volume (3), or a fifth failed
            // verification of an image it attached (15).
            return "$floDirectAttachSource = @'\r\n" + reader.ReadToEnd() + "\r\n'@\r\n"
                + "$floDirectUnavailable = ''\n"
                + "function Initialize-FloDirectAttach {\n"
                + "  if ('Syderio.Shared.FloDriveDirectVolume' -as [type]) { return }\n"
                + "  try { Add-Type -TypeDefinition $floDirectAttachSource -ErrorAction Stop }\n"
                + "  catch {\n"
                + "    $script:floDirectUnavailable = ('Windows PowerShell could not load the direct route helper: ' + $_.Exception.Message)\n"
                + "    throw $script:floDirectUnavailable\n"
                + "  }\n"
                + "}\n"
                + "function Test-FloAccessDeniedException($ex) {\n"
                + "  if ($null -eq $ex) { return $false }\n"
                + "  if ($ex -is [UnauthorizedAccessException]) { return $true }\n"
                + "  if (('0x{0:X8}' -f ($ex.HResult -band 0xffffffff)) -eq '0x80070005') { return $true }\n"
                + "  if ($ex.GetType().FullName -eq 'Microsoft.Management.Infrastructure.CimException') {\n"
                + "    try { return (([string]$ex.NativeErrorCode -eq 'AccessDenied') -or ([string]$ex.MessageId -match '\\AHRESULT\\s*0x80070005\\z')) } catch { }\n"
                + "  }\n"
                + "  return $false\n"
                + "}\n"
                + "function Get-FloMountFailureDecision([string]$FailedStage, [bool]$AccessDenied, [bool]$DirectRoute, [bool]$HelperUnavailable) {\n"
                + "  # The direct route helper could not be loaded (for example a policy blocks Add-Type): treated as both routes denied.\n"
                + "  if ($DirectRoute -and $HelperUnavailable) { return 'StopUnavailable' }\n"
                + "  # A direct step was denied too: stop this run (the watchdog tries again next minute).\n"
                + "  if ($DirectRoute -and $AccessDenied -and $FailedStage -like 'Direct*') { return 'StopDenied' }\n"
                + "  # The storage service refused at any step: use the direct route for the rest of this run.\n"
                + "  if ($AccessDenied -and -not $DirectRoute) { return 'TryDirectAttach' }\n"
                + "  return 'Retry'\n"
                + "}\n"
                + "function Throw-FloDirectInner($record) {\n"
                + "  if ($record.Exception.InnerException) { throw $record.Exception.InnerException }\n"
                + "  throw $record.Exception\n"
                + "}\n"
                + "function Invoke-FloDirectAttach([string]$path) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { return [Syderio.Shared.FloDriveVirtDisk]::AttachWithoutLetter($path) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Invoke-FloFindAttached([string]$path) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { return [string][Syderio.Shared.FloDriveVirtDisk]::FindAttachedPhysicalPath($path) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Invoke-FloDirectDetach([string]$path) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { [Syderio.Shared.FloDriveVirtDisk]::Detach($path) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Get-FloDirectDiskLayout([int]$DiskNumber) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { return [Syderio.Shared.FloDriveDirectVolume]::GetDiskLayout($DiskNumber) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Get-FloDirectVolumesOnDisk([int]$DiskNumber) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { return @([Syderio.Shared.FloDriveDirectVolume]::GetVolumesOnDisk($DiskNumber)) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Get-FloDirectSystemDiskNumbers {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  $systemDrive = [string]$env:SystemDrive; if ([string]::IsNullOrWhiteSpace($systemDrive)) { $systemDrive = 'C:' }\n"
                + "  try { return @([Syderio.Shared.FloDriveDirectVolume]::GetDiskNumbersOfVolume('\\\\.\\' + $systemDrive.TrimEnd('\\'))) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Get-FloDirectVolumeInfo([string]$VolumeName) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { return [Syderio.Shared.FloDriveDirectVolume]::GetVolumeInfo($VolumeName) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Get-FloDirectLetterOwner([string]$Letter) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { return [string][Syderio.Shared.FloDriveDirectVolume]::GetLetterOwner($Letter) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Get-FloDirectMountPoints([string]$VolumeName) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { return @([Syderio.Shared.FloDriveDirectVolume]::GetMountPoints($VolumeName)) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Set-FloDirectMountPoint([string]$MountPoint, [string]$VolumeName) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { [Syderio.Shared.FloDriveDirectVolume]::SetMountPoint($MountPoint, $VolumeName) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Remove-FloDirectMountPoint([string]$MountPoint) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { [Syderio.Shared.FloDriveDirectVolume]::RemoveMountPoint($MountPoint) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Set-FloDirectLabel([string]$Root, [string]$Label) {\n"
                + "  Initialize-FloDirectAttach\n"
                + "  try { [Syderio.Shared.FloDriveDirectVolume]::SetLabel($Root, $Label) } catch { Throw-FloDirectInner $_ }\n"
                + "}\n"
                + "function Get-FloDirectSavedState {\n"
                + "  $statePath = 'C:\\ProgramData\\Syderio\\flodrive.json'\n"
                + "  if (-not (Test-Path -LiteralPath $statePath -PathType Leaf)) { return $null }\n"
                + "  return (Get-Content -LiteralPath $statePath -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop)\n"
                + "}\n"
                + "function Assert-FloDirectSavedSerial([uint32]$Serial) {\n"
                + "  # Same rules as Assert-SavedFloVolumeSerial, with the serial read by GetVolumeInformation.\n"
                + "  $state = Get-FloDirectSavedState\n"
                + "  if ($null -eq $state) { return }\n"
                + "  if ([string]$state.mode -ne 'vhdx' -or [string]$state.letter -ne $letter) { throw 'Protected FloDrive state does not describe this mount.' }\n"
                + "  if ([IO.Path]::GetFullPath([string]$state.vhdPath) -ne [IO.Path]::GetFullPath($vhdx)) { throw 'Protected FloDrive state names a different image.' }\n"
                + "  $expected = ([string]$state.volumeSerial).Trim()\n"
                + "  if ([string]::IsNullOrWhiteSpace($expected)) { return }\n"
                + "  if ($expected -notmatch '^[0-9A-Fa-f]{8}$') { throw 'Protected FloDrive state has a malformed volume serial.' }\n"
                + "  if (-not [string]::Equals(('{0:X8}' -f $Serial), $expected, [StringComparison]::OrdinalIgnoreCase)) { throw 'The verified FloDrive volume serial differs from protected state.' }\n"
                + "}\n"
                + "function Test-FloDirectVolume([string]$DevicePath) {\n"
                + "  # The storage route's FloDrive verification, step by step, through the direct route.\n"
                + "  $diskNumber = Get-FloImageDiskNumber ([pscustomobject]@{ Attached = $true; DevicePath = $DevicePath })\n"
                + "  if (@(Get-FloDirectSystemDiskNumbers) -contains $diskNumber) { throw 'The attached image resolved to the Windows system disk.' }\n"
                + "  $layout = Get-FloDirectDiskLayout $diskNumber\n"
                + "  if ($null -eq $layout -or [string]$layout.Style -cne 'GPT') { throw 'The FloDrive image disk is not confirmed as GPT.' }\n"
                + "  $basicDataType = [guid]'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'\n"
                + "  $data = @(@($layout.Partitions) | Where-Object { $null -ne $_ -and [guid]$_.Type -eq $basicDataType })\n"
                + "  if ($data.Count -ne 1) { throw 'The FloDrive image does not contain exactly one safe Basic Data GPT partition.' }\n"
                + "  $volumes = @(@(Get-FloDirectVolumesOnDisk $diskNumber) | Where-Object { $null -ne $_ -and [long]$_.Offset -eq [long]$data[0].Offset })\n"
                + "  if ($volumes.Count -ne 1) { throw 'The FloDrive data partition does not resolve to exactly one volume.' }\n"
                + "  if ([int]$volumes[0].ExtentCount -ne 1) { throw 'The FloDrive volume spans more than one disk extent.' }\n"
                + "  $volumeName = [string]$volumes[0].VolumeName\n"
                + "  $info = Get-FloDirectVolumeInfo $volumeName\n"
                + "  if ([string]$info.FileSystem -ine 'NTFS') { throw 'The FloDrive data volume is not NTFS.' }\n"
                + "  $label = [string]$info.Label\n"
                + "  if ($label -ine 'FloDrive' -and $label -ine 'Flo') { throw 'The NTFS volume does not have the FloDrive or legacy Flo label.' }\n"
                + "  Assert-FloDirectSavedSerial ([uint32]$info.Serial)\n"
                + "  return [pscustomobject]@{ DiskNumber = $diskNumber; VolumeName = $volumeName; Label = $label; Serial = ('{0:X8}' -f [uint32]$info.Serial) }\n"
                + "}\n"
                + "function Undo-FloDirectAttach {\n"
                + "  try { Invoke-FloDirectDetach $vhdx; L 'direct route: detached the image this run attached, because it did not pass FloDrive verification' }\n"
                + "  catch { L ('direct route: could not detach the image this run attached: ' + $_.Exception.Message) }\n"
                + "}\n"
                + "function Add-FloDirectAccessPath([string]$VolumeName) {\n"
                + "  # The C:\\Flo folder path, as the storage route adds it. A failure here never stops the mount.\n"
                + "  try {\n"
                + "    $ap = 'C:\\Flo'\n"
                + "    $script:stage = 'DirectAccessPath'\n"
                + "    if (-not (@(Get-FloDirectMountPoints $VolumeName) -contains ($ap + '\\'))) {\n"
                + "      if (-not (Test-Path -LiteralPath $ap)) { New-Item -ItemType Directory -Path $ap -Force | Out-Null }\n"
                + "      if (-not (Get-ChildItem -LiteralPath $ap -Force -ErrorAction SilentlyContinue | Select-Object -First 1)) {\n"
                + "        Set-FloDirectMountPoint ($ap + '\\') $VolumeName\n"
                + "        L 'direct route: C:\\Flo access path added'\n"
                + "      } else { L 'C:\\Flo exists and is not empty - access path skipped' }\n"
                + "    }\n"
                + "  } catch { L ('direct route: C:\\Flo access path skipped: ' + $_.Exception.Message) }\n"
                + "}\n"
                + "function Invoke-FloDirectMountAttempt {\n"
                + "  # Sets $script:floDirectExit: -1 = try again next round, otherwise the script's exit code.\n"
                + "  $script:floDirectExit = -1\n"
                + "  $script:stage = 'DirectAttach-VirtDisk'\n"
                + "  $attach = Invoke-FloDirectAttach $vhdx\n"
                + "  $devicePath = [string]$attach.DevicePath\n"
                + "  if ([bool]$attach.AttachedNow) { $script:floDirectAttachedByUs = $true; L ('direct route: attach succeeded: ' + $devicePath) }\n"
                + "  else { L ('direct route: the image is already attached: ' + $devicePath) }\n"
                + "  Start-Sleep -Seconds 1\n"
                + "  $script:stage = 'DirectVerify'\n"
                + "  try { $volume = Test-FloDirectVolume $devicePath }\n"
                + "  catch {\n"
                + "    # A denial or an unloadable helper is not a verification result: the main loop decides.\n"
                + "    if ((Test-FloAccessDeniedException $_.Exception) -or -not [string]::IsNullOrEmpty($script:floDirectUnavailable)) { throw }\n"
                + "    $script:floDirectVerifyFailures++\n"
                + "    L ('direct route: FloDrive verification failed (' + $script:floDirectVerifyFailures + ' of 5): ' + $_.Exception.Message)\n"
                + "    if ($script:floDirectAttachedByUs -and $script:floDirectVerifyFailures -ge 5) {\n"
                + "      Undo-FloDirectAttach\n"
                + "      L 'SUMMARY: Q FAILED: the FloDrive image attached by the direct route did not pass FloDrive verification; it was detached and got no drive letter'\n"
                + "      $script:floDirectExit = 15\n"
                + "    }\n"
                + "    return\n"
                + "  }\n"
                + "  L ('direct route: verified the FloDrive volume ' + $volume.VolumeName + ' on disk ' + $volume.DiskNumber + ' (label ' + $volume.Label + ', serial ' + $volume.Serial + ')')\n"
                + "  $script:stage = 'DirectLetter-Check'\n"
                + "  $owner = Get-FloDirectLetterOwner $letter\n"
                + "  if (-not [string]::IsNullOrEmpty($owner) -and -not [string]::Equals($owner, $volume.VolumeName, [StringComparison]::OrdinalIgnoreCase)) {\n"
                + "    L ('direct route: ' + $letter + ': is held by ' + $owner)\n"
                + "    L 'Q conflict: drive letter belongs to another disk'\n"
                + "    L 'SUMMARY: Q FAILED: the drive letter belongs to another disk'\n"
                + "    $script:floDirectExit = 3\n"
                + "    return\n"
                + "  }\n"
                + "  if ([string]::IsNullOrEmpty($owner)) {\n"
                + "    $script:stage = 'DirectLetter-Set'\n"
                + "    Set-FloDirectMountPoint ($letter + ':\\') $volume.VolumeName\n"
                + "    L ('direct route: ' + $letter + ': assigned')\n"
                + "  }\n"
                + "  $script:stage = 'DirectLetter-Tidy'\n"
                + "  foreach ($mountPoint in @(Get-FloDirectMountPoints $volume.VolumeName)) {\n"
                + "    if ([string]$mountPoint -match '^[A-Za-z]:\\\\$' -and -not [string]::Equals([string]$mountPoint, ($letter + ':\\'), [StringComparison]::OrdinalIgnoreCase)) {\n"
                + "      Remove-FloDirectMountPoint ([string]$mountPoint)\n"
                + "      L ('direct route: removed the extra letter ' + $mountPoint)\n"
                + "    }\n"
                + "  }\n"
                + "  if ($volume.Label -eq 'Flo') { $script:stage = 'DirectLabel'; Set-FloDirectLabel ($letter + ':\\') 'FloDrive'; L 'direct route: volume renamed to FloDrive' }\n"
                + "  Add-FloDirectAccessPath $volume.VolumeName\n"
                + "  $script:stage = 'DirectLetter-Verify'\n"
                + "  if ([string]::Equals((Get-FloDirectLetterOwner $letter), $volume.VolumeName, [StringComparison]::OrdinalIgnoreCase)) {\n"
                + "    L 'mount successful; route=direct attach'\n"
                + "    L ('SUMMARY: Q ready after attempt ' + ($i + 1) + ' (direct route)')\n"
                + "    $script:floDirectExit = 0\n"
                + "  }\n"
                + "}\n"
                + "function Get-FloDriveProbeDirect {\n"
                + "  # Watchdog probe through the direct route, read only: never attaches, never sets a letter.\n"
                + "  try {\n"
                + "    $owner = Get-FloDirectLetterOwner $letter\n"
                + "    if ([string]::IsNullOrEmpty($owner)) { return 'Missing' }\n"
                + "    $devicePath = Invoke-FloFindAttached $vhdx\n"
                + "    if ([string]::IsNullOrWhiteSpace($devicePath)) { return 'Foreign' }\n"
                + "    $volume = Test-FloDirectVolume $devicePath\n"
                + "    if (-not [string]::Equals($owner, $volume.VolumeName, [StringComparison]::OrdinalIgnoreCase)) { return 'Foreign' }\n"
                + "    if ($volume.Label -ne 'FloDrive') { return 'Foreign' }\n"
                + "    $state = Get-FloDirectSavedState\n"
                + "    if ($null -eq $state -or [string]::IsNullOrWhiteSpace([string]$state.volumeSerial)) { L 'protected machine state has no volume serial'; return 'Foreign' }\n"
                + "    return 'Healthy'\n"
                + "  } catch { L ('direct route probe failed: ' + $_.Exception.Message); return 'Uncertain' }\n"
                + "}";
        }

        /// <summary>
        /// Case-insensitive match against FloDriveLabel or the older 'Flo'. The direct route script
        /// accepts 'FloDrive' and 'Flo' in its own check, so the two lists must stay aligned.
        /// </summary>
        internal static bool IsFloVolumeLabel(string? label)
        {
            return string.Equals(label, FloDriveLabel, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, "Flo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tests the letter in a fixed order: a subst to the backing folder, a network mapping to
        /// the expected remote path, any other network mapping, a subst elsewhere, an existing
        /// drive or folder, and finally whether the backing folder exists. The first match wins. A
        /// letter with both a foreign subst and a network mapping is therefore reported by the
        /// network checks.
        /// </summary>
        public static FloDriveMappingStatus Inspect(char letter, string backingPath)
        {
            // Upper-cased so 'q' and 'Q' look up the same subst entry and produce the same root.
            letter = char.ToUpperInvariant(letter);
            // Normalised once here, so every PathsEqual comparison and every returned status uses
            // the same form of the path.
            backingPath = NormalisePath(backingPath);
            // For example, letter 'q' gives the root Q:\, which is used in messages and in the
            // drive and folder checks below.
            string root = $"{letter}:\\";
            // Read once and shared by both subst checks, so they see the same snapshot of the
            // mappings.
            var substMappings = ReadSubstMappings();
            // Only a subst whose target equals the backing path counts as the Flo drive, and it is
            // reported without checking the network state.
            if (substMappings.TryGetValue(letter, out string? currentSubstTarget) && PathsEqual(currentSubstTarget, backingPath))
            {
                return new FloDriveMappingStatus(
                    letter,
                    backingPath,
                    true,
                    true,
                    false,
                    currentSubstTarget,
                    "Mapped",
                    $"{root} is your Flo drive — files download when you open them. It appears under " +
                    $"\"Devices and drives\" as your {letter}: drive (Windows shows subst drives with the " +
                    "host disk's name, not \"Flo\").");
            }

            // Read even when a subst to another folder exists, because the network checks run
            // before the foreign-subst check.
            var networkTarget = ReadCurrentNetworkMapping(letter);
            // A mapping to the expected remote path is the older network form of the Flo drive. It
            // is reported as needing repair, and the backing folder's existence is passed on.
            if (IsExpectedRemotePath(networkTarget))
            {
                return new FloDriveMappingStatus(
                    letter,
                    backingPath,
                    true,
                    false,
                    Directory.Exists(backingPath),
                    networkTarget,
                    "Needs repair",
                    $"{root} uses the OLD network mapping — files won't download when you open them. " +
                    "Run Create/repair to switch it to a local drive so on-demand opening works.");
            }

            // Any other non-blank network target belongs to something else, so the letter is
            // reported as taken and its target is shown.
            if (!string.IsNullOrWhiteSpace(networkTarget))
            {
                return new FloDriveMappingStatus(
                    letter,
                    backingPath,
                    true,
                    false,
                    false,
                    networkTarget,
                    "Mapped elsewhere",
                    $"{root} is a mapped drive pointing to {networkTarget}.");
            }

            // A subst to a different folder; reached only when the letter has no network target at
            // all.
            if (substMappings.TryGetValue(letter, out string? otherSubstTarget))
            {
                return new FloDriveMappingStatus(
                    letter,
                    backingPath,
                    true,
                    false,
                    false,
                    otherSubstTarget,
                    "Mapped elsewhere",
                    $"{root} is a substituted drive pointing to {otherSubstTarget}.");
            }

            // Covers letters held by volumes that are neither subst nor network mappings; either
            // test alone is enough to call the letter in use.
            if (DriveInfo.GetDrives().Any(d => string.Equals(d.Name, root, StringComparison.OrdinalIgnoreCase)) ||
                Directory.Exists(root))
            {
                // The target is empty because the owner of the letter is not known at this point.
                return new FloDriveMappingStatus(
                    letter,
                    backingPath,
                    false,
                    false,
                    false,
                    "",
                    "In use",
                    $"{root} already exists and is not a FloDrive mapping.");
            }

            // The letter is free, so only the backing folder decides the result: D:\Flo present
            // gives Ready, absent gives Backing folder missing.
            bool backingExists = Directory.Exists(backingPath);
            return new FloDriveMappingStatus(
                letter,
                backingPath,
                false,
                false,
                backingExists,
                "",
                backingExists ? "Ready" : "Backing folder missing",
                backingExists ? $"{root} can be created as your Flo drive over {backingPath}." : $"Create or choose the local backing folder first: {backingPath}");
        }

        /// <summary>
        /// Creates the backing folder first, then maps the letter as a subst of it. A correct
        /// mapping only gets its legacy network pieces cleared and its label and persistence
        /// refreshed. A letter taken by anything other than the Flo network drive is returned
        /// untouched. Every branch that changes something ends with a fresh Inspect, so the caller
        /// sees the state after the change.
        /// </summary>
        public static FloDriveMappingStatus Create(char letter, string backingPath)
        {
            letter = char.ToUpperInvariant(letter);
            backingPath = NormalisePath(backingPath);
            // Creates any missing parent folders and does nothing when the folder already exists,
            // so the Inspect below can report the mapping correctly.
            Directory.CreateDirectory(backingPath);
            var current = Inspect(letter, backingPath);
            if (current.IsMappedToExpectedPath)
            {
                // Runs even when the mapping was already right, so registry entries removed since
                // the last call are written back.
                CleanupLegacyNetworkArtifacts(letter);
                EnsureFloLabel(letter);
                EnsurePersistence(letter, backingPath);
                return Inspect(letter, backingPath);
            }

            // A letter reported as mapped is left alone unless it is the old Flo network drive,
            // which this method replaces.
            if (current.IsMapped && !IsFloNetworkDrive(letter))
                return current;
            // Returns the earlier status without mapping anything when the folder is still absent.
            if (!Directory.Exists(backingPath))
                return current;

            // Legacy network pieces are cleared before subst so the letter is free for the new
            // mapping.
            CleanupLegacyNetworkArtifacts(letter);
            // subst refuses a letter that is already substituted, so any existing subst is removed
            // first; the outcome of that removal is discarded.
            if (ReadSubstMappings().ContainsKey(letter))
                TryRunCommand("cmd.exe", $"/c subst {letter}: /D", out _);
            // The path is quoted so folders with spaces work. A subst lasts only for the current
            // session, which is why EnsurePersistence follows.
            RunCommand("cmd.exe", $"/c subst {letter}: \"{backingPath}\"");
            EnsurePersistence(letter, backingPath);
            EnsureFloLabel(letter);
            return Inspect(letter, backingPath);
        }

        /// <summary>
        /// Writes the stored subst value, the machine DefaultLabel, and removal of a Flo SMB share
        /// over the backing folder, all in one elevated PowerShell run. The run is skipped when the
        /// stored value already matches and the local share path is not the backing folder. Any
        /// exception from the run is swallowed, so Create still returns normally.
        /// </summary>
        private static void EnsurePersistence(char letter, string backingPath)
        {
            letter = char.ToUpperInvariant(letter);
            // The form stored in the registry, which can differ from backingPath; it is compared
            // with the stored value ignoring case.
            string substTarget = BuildPersistentSubstTarget(backingPath);
            if (string.Equals(ReadPersistentSubstMapping(letter), substTarget, System.StringComparison.OrdinalIgnoreCase))
            {
                // Carries on only when the local share still points at the backing folder, so the
                // elevated run removes that share; otherwise nothing needs doing.
                if (!PathsEqual(ReadLocalSharePath() ?? "", backingPath))
                    return;
            }

            string escapedKey = DosDevicesKey.Replace(@"\", @"\\");
            // The target is embedded in a single-quoted PowerShell string, where an unescaped
            // apostrophe would end the literal.
            string escapedTarget = EscapePowerShellSingleQuoted(substTarget);
            // The same DriveIcons DefaultLabel path that EnsureFloLabel uses, written here under
            // HKLM through the elevated run.
            string defaultLabelKey = $@"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\{letter}\\DefaultLabel";
            try
            {
                // $ErrorActionPreference='Stop' turns script errors into failures of the run. The
                // letter's value is written only when OpenSubKey returns a key, while the label
                // key is created if absent. The share is removed only when its path equals the
                // backing folder (PowerShell -eq ignores case), so a Flo share pointing elsewhere
                // is kept.
                RunPowerShellElevated(
                    "$ErrorActionPreference='Stop'; $dd=[Microsoft.Win32.Registry]::LocalMachine.OpenSubKey('" + escapedKey + "', $true); if($dd){ " +
                    $"$dd.SetValue('{letter}:', '{escapedTarget}', [Microsoft.Win32.RegistryValueKind]::String); $dd.Close() }}; " +
                    "$ic=[Microsoft.Win32.Registry]::LocalMachine.CreateSubKey('" + defaultLabelKey + "'); if($ic){ $ic.SetValue('', 'FloDrive', [Microsoft.Win32.RegistryValueKind]::String); $ic.Close() }; " +
                    "$s=Get-SmbShare -Name 'Flo' -ErrorAction SilentlyContinue; " +
                    $"if($s -and $s.Path -eq '{EscapePowerShellSingleQuoted(backingPath)}'){{ Remove-SmbShare -Name 'Flo' -Force -ErrorAction SilentlyContinue }}");
            }
            catch {}
        }

        /// <summary>
        /// Sets the Explorer DriveIcons label for the letter under both HKLM and HKCU, then sets
        /// the icon, then notifies the shell about the root so Explorer picks up the change.
        /// </summary>
        public static void EnsureFloLabel(char letter)
        {
            letter = char.ToUpperInvariant(letter);
            // Only the drive's DriveIcons label is set.
            string keyPath = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\{letter}\DefaultLabel";
            // The machine-wide write can fail without administrator rights; the error is ignored
            // so the per-user write still runs.
            try
            {
                using RegistryKey? machineKey = Registry.LocalMachine.CreateSubKey(keyPath);
                machineKey?.SetValue(string.Empty, FloDriveLabel, RegistryValueKind.String);
            }
            catch {}
            // Independent of the machine write, so a non-elevated process still gets the label for
            // the current user.
            try
            {
                using RegistryKey? userKey = Registry.CurrentUser.CreateSubKey(keyPath);
                userKey?.SetValue(string.Empty, FloDriveLabel, RegistryValueKind.String);
            }
            catch {}
            // Reached even when both registry writes failed, so the icon and the shell
            // notification are always attempted.
            SetFloDriveIcon(letter);
            NotifyShell($"{letter}:\\");
        }
    }
}

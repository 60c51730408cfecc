using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Makes the FloDrive icon a permanent fixture of This PC, the way a synced corporate drive should
/// be: the VHD is auto-opened at every boot by a SYSTEM scheduled task, given a drive letter
/// and a FloDrive label/icon.
///
/// All writes to HKLM\...\Explorer\DriveIcons and the scheduled tasks are elevated ONCE (to set up)
/// via the protected external script.
/// </summary>
public static partial class FloDriveDriveMapper
{
    internal const string DesktopUpdateTaskName = "Syderio - Desktop Update";
    /// <summary>
    /// Task Scheduler durations in ISO 8601 form: PT15M reads as 15 minutes and PT3M as 3 minutes,
    /// so they must stay in that P…T… format rather than plain numbers.
    /// </summary>
    internal const string DesktopUpdateInterval = "PT15M";
    internal const string DesktopUpdateBootDelay = "PT3M";
    /// <summary>
    /// Uses @@…@@ delimiters, unlike the __NAME__ tokens in the two templates below, so a text
    /// search for one style never matches the other.
    /// </summary>
    internal const string DesktopUpdateArgumentsToken = "@@ARGUMENTS@@";
    /// <summary>
    /// The four decision values are plain strings with no enum behind them, so every place that
    /// produces or compares them must use exactly this spelling and case.
    /// </summary>
    internal const string MountDecisionTryDirectAttach = "TryDirectAttach";
    internal const string MountDecisionStopDenied = "StopDenied";
    internal const string MountDecisionStopUnavailable = "StopUnavailable";
    internal const string MountDecisionRetry = "Retry";
    /// <summary>
    /// Five direct-attach verification tries; exit code 15 below is paired by name with those tries
    /// failing, so the two values belong together when either changes.
    /// </summary>
    internal const int DirectAttachVerifyAttempts = 5;
    internal const int ExitDirectAttachVerificationFailed = 15;

    /// <summary>
    /// Same text as LegacyFloDriveLabel but a separate constant, so changing the legacy label does
    /// not rename the share and vice versa.
    /// </summary>
    private const string LocalShareName = "Flo";
    /// <summary>
    /// Relative to HKLM. The rollback template writes to this same key through the HKLM: drive: the
    /// value name is the letter plus a colon and the data is \??\ plus the normalised folder, e.g.
    /// letter Q and folder D:\Flo give value Q: = \??\D:\Flo, which recreates the alias after a
    /// restart. It refuses a folder on that same letter and an existing entry with different data.
    /// </summary>
    private const string DosDevicesKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\DOS Devices";

    // The one-word drive label.
    internal const string FloDriveLabel = "FloDrive";
    // Legacy label.
    internal const string LegacyFloDriveLabel = "Flo";

    // Tell Explorer the drive icon/label changed.
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, string? dwItem1, string? dwItem2);
    /// <summary>
    /// SHCNE_UPDATEDIR: a folder's contents changed; with SHCNF_PATH the item arguments are path
    /// strings.
    /// </summary>
    private const uint ShcneUpdateDir = 0x00001000;
    /// <summary>
    /// SHCNE_ASSOCCHANGED: a broad notice that makes Explorer refresh icons and associations; it
    /// takes no item paths, so both item arguments can be null.
    /// </summary>
    private const uint ShcneAssocChanged = 0x08000000;
    /// <summary>
    /// Equals the wide-string flag SHCNF_PATHW, which matches the Unicode CharSet on the import so
    /// the path strings are passed as UTF-16.
    /// </summary>
    private const uint ShcnfPath = 0x0005;
    /// <summary>
    /// The retrim, shrink and mount request files all sit inside FloMountRequestFolderPath, the
    /// only folder here where setup grants Users write access; the state files and scripts sit one
    /// level up, where Users only read.
    /// </summary>
    internal const string FloReTrimRequestPath = @"C:\ProgramData\Syderio\FloDriveRequests\retrim.request";
    internal const string FloShrinkRequestPath = @"C:\ProgramData\Syderio\FloDriveRequests\shrink.request";
    /// <summary>
    /// Shrink state lives beside flodrive.json in the machine folder, not in the user-writable
    /// request folder.
    /// </summary>
    internal const string FloShrinkStatePath = @"C:\ProgramData\Syderio\flodrive-shrink.json";
    internal const string FloShrinkChildVariable = "SYDERIO_FLO_COMPACT_CHILD";
    /// <summary>
    /// Shrink timing in seconds: a 300 s (5 min) compact budget, a 30 s cancel grace and a 450 s
    /// (7.5 min) kill limit; 300 + 30 = 330 s, so the kill limit falls 120 s after compact plus
    /// grace.
    /// </summary>
    internal const int ShrinkCompactSeconds = 300;
    internal const int ShrinkCancelGraceSeconds = 30;
    internal const int ShrinkChildKillSeconds = 450;
    /// <summary>
    /// Shrink limits in the units their names carry: 2 attempts, a 30-day request age and a
    /// 30-minute gap between tries.
    /// </summary>
    internal const int ShrinkMaxAttempts = 2;
    internal const int ShrinkRequestMaxAgeDays = 30;
    internal const int ShrinkRetryGapMinutes = 30;
    /// <summary>
    /// One PowerShell statement meant to be pasted into a script: any exception from
    /// Invoke-FloShrinkStep is caught and its message passed to L with a prefix, so a shrink
    /// failure does not end the surrounding script even under $ErrorActionPreference = 'Stop'. Both
    /// Invoke-FloShrinkStep and L must already be defined where the line lands.
    /// </summary>
    internal const string ShrinkStepCallLine =
        "try { Invoke-FloShrinkStep } catch { L ('shrink: unexpected failure, Q: is attached as usual: ' + $_.Exception.Message) }";

    /// <summary>
    /// The setup template registers two SYSTEM tasks at highest run level through schtasks.exe. The
    /// mount task runs ON START, with an ON LOGON trigger added afterwards on a best-effort basis;
    /// the watchdog runs every minute with IgnoreNew, so a run is skipped while one is still going.
    /// Rollback disables both before touching storage and unregisters them only after the subst
    /// state is committed.
    /// </summary>
    public const string FloVhdMountTaskName = "FloDriveMount";
    public const string FloVhdWatchdogTaskName = "FloDriveWatchdog";
    internal const string InnoAppGuid = "F1D2A3B4-C5D6-7890-ABCD-EF1234567890";
    /// <summary>
    /// Unattended install switches: no wizard or progress window, message boxes answered with their
    /// defaults, no reboot, and applications holding files are left running.
    /// </summary>
    internal const string AutomatedInstallerArguments =
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS";

    // Puts the Windows system folders at the front of $env:Path (SystemRoot defaults to
    // C:\Windows when unset), so the cmdlets and tools the elevated scripts call are found.
    internal const string WindowsPathGuard = "$__fr = if ($env:SystemRoot) { $env:SystemRoot } else { 'C:\\Windows' }; foreach ($__fp in @(($__fr + '\\System32\\Wbem'), ($__fr + '\\System32\\WindowsPowerShell\\v1.0'), $__fr, ($__fr + '\\System32'))) { if (-not ((('' + $env:Path) -split ';') -contains $__fp)) { $env:Path = $__fp + ';' + $env:Path } }";

    // Default VHDX size = 2 TB. It is expandable/thin, so it only consumes space as data is written.
    public const int DefaultFloVhdSizeMb = 2097152; // 2048 GB = 2 TB

    /// <summary>
    /// Machine-wide root. Every path constant below spells it out in full instead of building on
    /// it, and the templates hard-code C:\ProgramData\Syderio\flodrive.json as well, so moving this
    /// folder means editing each of those strings.
    /// </summary>
    private const string FloMachineDir = @"C:\ProgramData\Syderio";
    /// <summary>
    /// The setup template takes its working folder, which it creates and writes flodrive-setup.log
    /// into, as the parent of the icon path it receives. It stores that path, quoted and followed
    /// by ,0, as the DefaultIcon under DriveIcons for the letter, and removes any DefaultLabel so
    /// the volume's own label supplies the name.
    /// </summary>
    private const string FloIcoPath    = @"C:\ProgramData\Syderio\FloDrive.ico";
    // Ledger paths on the machine ProgramData root so the setup elevation can ACL-lock them while
    // FloDriveRequests stays writable for normal user IPC.
    internal const string FloMountScriptPath = @"C:\ProgramData\Syderio\Mount-FloDrive.ps1";
    /// <summary>
    /// Setup copies the staged sources to the installed script paths, then resets each ACL with
    /// inheritance removed: SYSTEM and Administrators get full control and Users get read and
    /// execute only, so only admins can change what SYSTEM runs.
    /// </summary>
    internal const string FloWatchdogScriptPath = @"C:\ProgramData\Syderio\Watch-FloDrive.ps1";
    /// <summary>
    /// Setup ACL for this folder: inheritance removed, SYSTEM and Administrators get full control
    /// that flows to files and subfolders, and Users get read/execute plus write-data, so they can
    /// drop request files without a delete right from this entry. Setup throws if icacls fails on
    /// it.
    /// </summary>
    internal const string FloMountRequestFolderPath = @"C:\ProgramData\Syderio\FloDriveRequests";
    /// <summary>
    /// Sits in the same inbox folder as retrim.request and shrink.request.
    /// </summary>
    internal const string FloMountRequestPath = @"C:\ProgramData\Syderio\FloDriveRequests\mount.request";
    /// <summary>
    /// Rollback deletes this marker along with the scripts and their backups, and only after it has
    /// committed the subst state.
    /// </summary>
    internal const string FloWatchdogPauseStatePath =
        @"C:\ProgramData\Syderio\flodrive-resilio-paused-by-watchdog.json";
    /// <summary>
    /// A folder path, unlike the file paths around it.
    /// </summary>
    internal const string FloWatchdogDiagnosticsPath = @"C:\ProgramData\Syderio\Diagnostics\Watchdog";
    /// <summary>
    /// JSON keys written by the templates are letter, vhdPath, mode ('vhdx' after setup, 'subst'
    /// after rollback) and, when known, volumeSerial. Setup compares a stored serial with the
    /// Win32_Volume serial formatted as eight hex digits (e.g. 305419896 becomes 12345678) and
    /// throws, without changing storage, if the stored serial is malformed or different. Each write
    /// ends with Users limited to read.
    /// </summary>
    internal const string FloMachineStatePath = @"C:\ProgramData\Syderio\flodrive.json";
    /// <summary>
    /// Setup copies the same staged source to a script and to its backup and gives both the same
    /// locked ACL, so a lost script file can be restored from its sibling.
    /// </summary>
    internal const string FloMountScriptBackupPath = @"C:\ProgramData\Syderio\Mount-FloDrive.bak.ps1";
    /// <summary>
    /// Rollback removes both scripts and both backups only after mode 'subst' is committed; until
    /// then they stay in place, so a failure before that point can still remount the VHDX.
    /// </summary>
    internal const string FloWatchdogScriptBackupPath = @"C:\ProgramData\Syderio\Watch-FloDrive.bak.ps1";

    // One elevated (UAC) setup as a script file. All host paths are baked in.
    // FRESH INSTALL (no existing VHDX) -> the script CREATES the VHDX and formats GPT/NTFS from
    // scratch. Existing VHDX (updater/repair path) -> left untouched. All-diskpart: no Hyper-V dependency.
    private const string CreateVhdTemplate = @"
$ErrorActionPreference = 'Stop'
$vhd     = '__VHD__'
$letter  = '__LETTER__'
$requireExisting = __REQUIREEXISTING__
# Recheck after elevation. Losing the storage disk must never create an empty replacement.
if ($requireExisting -and -not (Test-Path -LiteralPath $vhd -PathType Leaf)) {
    throw ('The existing FloDrive file is unavailable at ' + $vhd + '. No new drive was created.')
}
$sizeMb  = __SIZE__
$ico     = '__ICO__'
$mount   = '__MOUNTPS1__'
$mountBak = '__MOUNTBAKPS1__'
$watch   = '__WATCHPS1__'
$watchBak = '__WATCHBAKPS1__'
$machDir = Split-Path -Parent $ico
try { Start-Transcript -Path (Join-Path $machDir 'flodrive-setup.log') -Force -ErrorAction SilentlyContinue | Out-Null } catch { }

New-Item -ItemType Directory -Force -Path $machDir | Out-Null
$requestDir = '__REQUESTDIR__'
New-Item -ItemType Directory -Force -Path $requestDir | Out-Null
& icacls $requestDir /inheritance:r /grant 'SYSTEM:(OI)(CI)(F)' 'Administrators:(OI)(CI)(F)' 'Users:(RX,WD)' | Out-Null
if ($LASTEXITCODE -ne 0) { throw 'FloDrive protected request inbox ACL failed.' }
Set-Service -Name 'vds' -StartupType Automatic -ErrorAction Stop
Start-Service -Name 'vds' -ErrorAction SilentlyContinue
Write-Host 'STEP Virtual Disk service + protected request inbox verified'
$vhdDir = Split-Path -Parent $vhd
if ($vhdDir) { New-Item -ItemType Directory -Force -Path $vhdDir | Out-Null }

# An existing container is attached without a drive letter and fully identified before any
# drive-letter, label, access-path or relocation change. Fresh setup has no prior image or state.
$oldVhd = '__OLDVHD__'
$identityVhd = if (Test-Path -LiteralPath $vhd -PathType Leaf) { $vhd } elseif ($oldVhd -and (Test-Path -LiteralPath $oldVhd -PathType Leaf)) { $oldVhd } else { $null }
if ($identityVhd) {
    $identityImage = Get-DiskImage -ImagePath $identityVhd -ErrorAction Stop
    if (-not $identityImage.Attached) {
        Mount-DiskImage -ImagePath $identityVhd -NoDriveLetter -ErrorAction Stop | Out-Null
        Start-Sleep -Seconds 1
        $identityImage = Get-DiskImage -ImagePath $identityVhd -ErrorAction Stop
    }
    $identityPartition = Get-FloDataPartition $identityImage
    $statePath = 'C:\ProgramData\Syderio\flodrive.json'
    if (Test-Path -LiteralPath $statePath -PathType Leaf) {
        $identityState = Get-Content -LiteralPath $statePath -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop
        $expectedSerial = ([string]$identityState.volumeSerial).Trim()
        if (-not [string]::IsNullOrWhiteSpace($expectedSerial)) {
            if ($expectedSerial -notmatch '^[0-9A-Fa-f]{8}$') { throw 'Protected FloDrive state has a malformed volume serial. Existing storage was not changed.' }
            $identityVolume = @(Get-Volume -Partition $identityPartition -ErrorAction Stop)
            if ($identityVolume.Count -ne 1 -or [string]::IsNullOrWhiteSpace([string]$identityVolume[0].Path)) { throw 'Existing FloDrive volume path is unavailable. Existing storage was not changed.' }
            $serialVolumes = @(Get-CimInstance -ClassName Win32_Volume -ErrorAction Stop | Where-Object { [string]::Equals([string]$_.DeviceID,[string]$identityVolume[0].Path,[StringComparison]::OrdinalIgnoreCase) })
            if ($serialVolumes.Count -ne 1 -or $null -eq $serialVolumes[0].SerialNumber) { throw 'Existing FloDrive volume serial is unavailable. Existing storage was not changed.' }
            $actualSerial = ('{0:X8}' -f [uint32]$serialVolumes[0].SerialNumber)
            if (-not [string]::Equals($actualSerial,$expectedSerial,[StringComparison]::OrdinalIgnoreCase)) { throw 'Existing FloDrive volume serial differs from protected state. Existing storage was not changed.' }
        }
    }
    Write-Host ('STEP existing FloDrive identity verified before storage mutations: ' + $identityVhd)
}

# Q claims are never removed automatically. The protected mount script will either prove that Q
# already belongs to this image, use an unclaimed Q, or refuse the operation. The sole repair
# exception is its explicit -RepairSystemLetter path for a proven FAT32 EFI system partition.

# ---- relocate an existing Flo container that lives on the WRONG disk (e.g. an earlier run
# defaulted to a small C:). Dismount first, then a plain file move — data inside is untouched.
if ($oldVhd -and (Test-Path -LiteralPath $oldVhd) -and -not (Test-Path -LiteralPath $vhd) -and ($oldVhd -ne $vhd)) {
    try { Dismount-DiskImage -ImagePath $oldVhd -ErrorAction SilentlyContinue | Out-Null } catch { }
    Start-Sleep -Seconds 1
    Move-Item -LiteralPath $oldVhd -Destination $vhd -Force
    $oldDir = Split-Path -Parent $oldVhd
    if ((Get-ChildItem -LiteralPath $oldDir -Force -ErrorAction SilentlyContinue | Measure-Object).Count -eq 0) {
        Remove-Item -LiteralPath $oldDir -Force -ErrorAction SilentlyContinue
    }
    Write-Host ('STEP relocated container from ' + $oldVhd)
}

# ---- create the VHDX once (all-diskpart: no Hyper-V dependency; NTFS is mandatory for Resilio
# placeholder hydration). NEVER reformat an existing file.
if (-not (Test-Path -LiteralPath $vhd -PathType Leaf)) {
    if ($requireExisting) { throw ('The existing FloDrive file became unavailable at ' + $vhd + '. No replacement was created.') }
    $dpf = Join-Path $env:TEMP ('flodrive-mk-' + [guid]::NewGuid().ToString('N') + '.txt')
    @(
        ('create vdisk file=""' + $vhd + '"" maximum=' + $sizeMb + ' type=expandable'),
        ('select vdisk file=""' + $vhd + '""'),
        'attach vdisk',
        'convert gpt',
        'create partition primary',
        'format fs=ntfs quick label=""__LABEL__""',
        ('assign letter=' + $letter)
    ) | Set-Content -Path $dpf -Encoding ASCII
    $diskpartOutput = & diskpart /s $dpf 2>&1
    $diskpartExit = $LASTEXITCODE
    Write-Host ($diskpartOutput -join [Environment]::NewLine)
    Remove-Item $dpf -Force -ErrorAction SilentlyContinue
    if ($diskpartExit -ne 0 -or -not (Test-Path -LiteralPath $vhd -PathType Leaf)) {
        throw ('FloDrive creation failed (diskpart exit ' + $diskpartExit + '): ' + ($diskpartOutput -join ' '))
    }
    Start-Sleep -Seconds 2
}

Write-Host ('STEP legacy-cleanup done; vhd exists=' + (Test-Path $vhd))

# ---- install the boot mount script (staged by the app in C#; we copy it into ProgramData and
# LOCK ITS ACL so only admins/SYSTEM can modify what SYSTEM executes at boot).
Copy-Item -LiteralPath '__MOUNTSRC__' -Destination $mount -Force
& icacls $mount /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(RX)' | Out-Null
Copy-Item -LiteralPath '__WATCHSRC__' -Destination $watch -Force
& icacls $watch /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(RX)' | Out-Null
Write-Host 'STEP mount/watcher scripts installed + ACL locked'

# ---- B2/B3: keep a sibling backup of each protected script (same ACL) so a FILE-only loss can
# be restored by the updater's Repair-FloDriveMountTask instead of it retiring the tasks.
Copy-Item -LiteralPath '__MOUNTSRC__' -Destination $mountBak -Force
& icacls $mountBak /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(RX)' | Out-Null
Copy-Item -LiteralPath '__WATCHSRC__' -Destination $watchBak -Force
& icacls $watchBak /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(RX)' | Out-Null
Write-Host 'STEP mount/watcher script backups installed + ACL locked'

# ---- run the mount script NOW so this session gets the drive (fresh create is already attached;
# this re-letters if Windows picked a different letter, and is the repair path for existing files).
__SETUPMOUNTANDVERIFY__
Write-Host ('STEP volume verified: ' + $vol.FileSystemLabel + ' ' + $vol.FileSystem)

# Save the chosen location only after the actual image and Q partition were verified.
# Preserve an existing serial instead of erasing recovery identity before a failed attempt.
$statePath = 'C:\ProgramData\Syderio\flodrive.json'
$previousState = $null
try { $previousState = Get-Content -LiteralPath $statePath -Raw -ErrorAction Stop | ConvertFrom-Json } catch { }
$savedState = @{ letter = $letter; vhdPath = $vhd; mode = 'vhdx' }
if ($previousState -and $previousState.vhdPath -eq $vhd -and $previousState.volumeSerial) { $savedState.volumeSerial = $previousState.volumeSerial }
$savedState | ConvertTo-Json | Set-Content -LiteralPath $statePath -Encoding UTF8
& icacls $statePath /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(R)' | Out-Null

# ---- item F (2026-08-05): persist the confirmed drive's DOS volume serial so future identity
# checks can compare it directly instead of the flakier virtual-disk/WMI probe (fleet evidence
# showed that probe intermittently timing out and pausing Resilio for a healthy drive).
try {
    $volSerialDisk = Get-CimInstance -ClassName Win32_LogicalDisk -Filter (""DeviceID='"" + $letter + "":'"") -ErrorAction Stop
    if ($volSerialDisk -and -not [string]::IsNullOrWhiteSpace([string]$volSerialDisk.VolumeSerialNumber)) {
        @{ letter = $letter; vhdPath = $vhd; mode = 'vhdx'; volumeSerial = [string]$volSerialDisk.VolumeSerialNumber } |
            ConvertTo-Json | Set-Content -LiteralPath 'C:\ProgramData\Syderio\flodrive.json' -Encoding UTF8
        & icacls 'C:\ProgramData\Syderio\flodrive.json' /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(R)' | Out-Null
        Write-Host ('STEP volume serial persisted for deterministic identity checks: ' + $volSerialDisk.VolumeSerialNumber)
    }
} catch { Write-Host ('STEP volume serial persist skipped: ' + $_.Exception.Message) }

# ---- brand the icon (real volume honours DriveIcons; the NAME comes from the volume label itself —
# deliberately NO DefaultLabel here, it would fight the real label).
$ik = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\' + $letter
Remove-Item -Path ($ik + '\DefaultLabel') -Recurse -Force -ErrorAction SilentlyContinue
New-Item -Path ($ik + '\DefaultIcon') -Force | Out-Null
Set-ItemProperty -Path ($ik + '\DefaultIcon') -Name '(default)' -Value ('""' + $ico + '"",0')

# ---- boot task: SYSTEM, at machine startup (BEFORE user logon, so Q: exists before Resilio
# starts). Uses schtasks.exe, not the ScheduledTasks module — the module's Register-ScheduledTask
# failed silently inside this elevated context on the first field run (2026-07-04); schtasks is
# dependency-free and battle-tested. Mount script path has no spaces by design (ProgramData).
$stOut = & schtasks.exe /Create /F /TN '__TASK__' /SC ONSTART /RU 'SYSTEM' /RL HIGHEST /TR ('powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File ' + $mount)
Write-Host ('STEP schtasks create exit=' + $LASTEXITCODE + ' out=' + ($stOut -join ' | '))
if ($LASTEXITCODE -ne 0) { throw ('Could not register the boot mount task (schtasks exit ' + $LASTEXITCODE + '): ' + ($stOut -join ' ')) }
& schtasks.exe /Query /TN '__TASK__' | Out-Null
if ($LASTEXITCODE -ne 0) { throw 'Boot mount task did not register.' }
Set-ScheduledTask -TaskName '__TASK__' -Settings (New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable) | Out-Null
Write-Host 'STEP boot task registered OK'

# ---- item C (2026-08-05 resume hardening): belt-and-braces ONLOGON trigger alongside ONSTART.
# schtasks.exe /Create only accepts one /SC per call, so the second trigger is added on top of
# the already-created task via Set-ScheduledTask (the same cmdlet family already proven to work
# in this elevated context for -Settings, unlike Register-ScheduledTask's earlier field failure).
# Fast-boot / Fast-Startup / hybrid-resume can skip a fresh ONSTART firing; ONLOGON plus the
# one-minute watchdog's own remount call together close that gap. Best-effort: ONSTART remains
# the guaranteed baseline even if this fails.
try {
    $onstartTask = Get-ScheduledTask -TaskName '__TASK__' -ErrorAction Stop
    $onLogonTrigger = New-ScheduledTaskTrigger -AtLogOn
    Set-ScheduledTask -TaskName '__TASK__' -Trigger (@($onstartTask.Triggers) + $onLogonTrigger) | Out-Null
    Write-Host 'STEP boot task ONLOGON trigger added (belt-and-braces alongside ONSTART)'
} catch {
    Write-Host ('STEP boot task ONLOGON trigger add failed (non-fatal, ONSTART still covers boot): ' + $_.Exception.Message)
}

# ---- independent one-minute recovery. This runs even when Syderio is closed. The protected
# wrapper records and verifies a Resilio pause BEFORE it invokes the mount script. It never starts
# a desktop process as SYSTEM; Syderio restarts Resilio in the signed-in user's session.
$stOutWatch = & schtasks.exe /Create /F /TN '__WATCHTASK__' /SC MINUTE /MO 1 /RU 'SYSTEM' /RL HIGHEST /TR ('powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File ' + $watch)
Write-Host ('STEP watchdog create exit=' + $LASTEXITCODE + ' out=' + ($stOutWatch -join ' | '))
if ($LASTEXITCODE -ne 0) { throw ('FloDrive watchdog task registration failed (schtasks exit ' + $LASTEXITCODE + '): ' + ($stOutWatch -join ' ')) }
Set-ScheduledTask -TaskName '__WATCHTASK__' -Settings (New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable -MultipleInstances IgnoreNew) | Out-Null
Write-Host 'STEP one-minute protected watchdog registered OK'

# ---- Robin 12 Oct 2026, app only: Syderio checks and installs updates itself. Remove the old
# update tasks and their files if this PC still has them.
function L($m) { Write-Host ('STEP ' + $m) }
__RETIREDUPDATETASKS__
try { Stop-Transcript | Out-Null } catch { }
";

    // ROLLBACK from the VHD container to a plain folder alias. In this exact order:
    //   1) disable the FloDriveMount AND FloDriveWatchdog scheduled tasks FIRST;
    //   2) dismount the VHDX container (unless it is already detached);
    //   3) create the live subst alias and the after-restart DOS Devices entry, then verify both;
    //   4) commit the machine state, optionally delete the VHDX, then remove the tasks, scripts,
    //      backups and pause marker and restore the plain drive label.
    //
    // Fail-safe: on any failure the alias entries this run created are undone, the VHD state is
    // restored, both tasks are re-enabled and a remount is requested.
    private const string RollbackTemplate = @"
$ErrorActionPreference = 'Stop'
$vhd     = '__VHD__'
$letter  = '__LETTER__'
$backing = '__BACKING__'
$mountScript = '__MOUNTPS1__'
$mountScriptBak = '__MOUNTBAKPS1__'
$watchScript = '__WATCHPS1__'
$watchScriptBak = '__WATCHBAKPS1__'
$pauseMarker = '__PAUSEMARKER__'
$statePath = 'C:\ProgramData\Syderio\flodrive.json'
$dos = 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\DOS Devices'
$expectedPersistent = '\??\' + $backing
$attemptedLive = $false
$attemptedPersistent = $false
$stateStage = $statePath + '.' + [guid]::NewGuid().ToString('N') + '.tmp'

function Normalise-Path([string]$path) {
    if ([string]::IsNullOrWhiteSpace($path)) { return '' }
    return [IO.Path]::GetFullPath($path).TrimEnd('\')
}

function Get-LiveSubstTarget {
    $prefix = $letter + ':\: =>'
    $line = @(& subst.exe 2>$null) |
        Where-Object { $_.TrimStart().StartsWith($prefix, [StringComparison]::OrdinalIgnoreCase) } |
        Select-Object -First 1
    if ($line -and $line -match '=>\s*(.+)$') {
        return (Normalise-Path $Matches[1].Trim())
    }
    return $null
}

function Get-PersistentTarget {
    $item = Get-ItemProperty -LiteralPath $dos -Name ($letter + ':') -ErrorAction SilentlyContinue
    if (-not $item) { return $null }
    $property = $item.PSObject.Properties[$letter + ':']
    if (-not $property) { return $null }
    return [string]$property.Value
}

$backingItem = Get-Item -LiteralPath $backing -ErrorAction Stop
if (-not $backingItem.PSIsContainer) { throw ('Rollback target is not a folder: ' + $backing) }
$backing = Normalise-Path $backingItem.FullName
$expectedPersistent = '\??\' + $backing
if ([IO.Path]::GetPathRoot($backing).TrimEnd('\') -ieq ($letter + ':')) {
    throw ('Rollback target cannot be inside ' + $letter + ':')
}

$mountTask = Get-ScheduledTask -TaskName '__TASK__' -ErrorAction SilentlyContinue
$watchTask = Get-ScheduledTask -TaskName '__WATCHTASK__' -ErrorAction SilentlyContinue

try {
    # Disable first; do not delete recovery until the replacement alias is proven exact.
    if ($mountTask) { Disable-ScheduledTask -TaskName '__TASK__' | Out-Null }
    if ($watchTask) { Disable-ScheduledTask -TaskName '__WATCHTASK__' | Out-Null }

    $image = Get-DiskImage -ImagePath $vhd -ErrorAction SilentlyContinue
    if ($image -and $image.Attached) {
        Dismount-DiskImage -ImagePath $vhd -ErrorAction Stop | Out-Null
        Start-Sleep -Seconds 1
        $image = Get-DiskImage -ImagePath $vhd -ErrorAction Stop
        if ($image.Attached) { throw 'The Flo VHD is still attached.' }
    }

    $liveBefore = Get-LiveSubstTarget
    if ($liveBefore -and $liveBefore -ine $backing) {
        throw ($letter + ': already points to a different subst folder: ' + $liveBefore)
    }
    if ((Test-Path -LiteralPath ($letter + ':\')) -and -not $liveBefore) {
        throw ($letter + ': is occupied by a different drive.')
    }

    $persistentBefore = Get-PersistentTarget
    if ($persistentBefore -and $persistentBefore -ine $expectedPersistent) {
        throw ($letter + ': already has a different after-restart target: ' + $persistentBefore)
    }

    if (-not $liveBefore) {
        $substOutput = @(& subst.exe ($letter + ':') $backing 2>&1)
        if ($LASTEXITCODE -ne 0) {
            throw ('Could not create the subst alias: ' + ($substOutput -join ' | '))
        }
        $attemptedLive = $true
    }

    if (-not $persistentBefore) {
        if (-not (Test-Path -LiteralPath $dos)) { New-Item -Path $dos -Force | Out-Null }
        New-ItemProperty -Path $dos -Name ($letter + ':') -Value $expectedPersistent -PropertyType String -Force | Out-Null
        $attemptedPersistent = $true
    }

    $liveAfter = Get-LiveSubstTarget
    $persistentAfter = Get-PersistentTarget
    if ($liveAfter -ine $backing) {
        throw ('Live alias verification failed. Expected ' + $backing + '; found ' + $liveAfter)
    }
    if ($persistentAfter -ine $expectedPersistent) {
        throw ('After-restart alias verification failed. Expected ' + $expectedPersistent + '; found ' + $persistentAfter)
    }
    if (-not (Test-Path -LiteralPath ($letter + ':\'))) {
        throw ($letter + ': did not become available after creating the alias.')
    }

    # Commit the state atomically while the recovery scripts/tasks still exist. Any failure above
    # or here can therefore restore the VHD. Cleanup after this commit is deliberately fail-safe:
    # retained scripts cannot remount because their own explicit-subst guard exits immediately.
    @{ letter = $letter; vhdPath = $vhd; mode = 'subst' } | ConvertTo-Json |
        Set-Content -LiteralPath $stateStage -Encoding UTF8
    Move-Item -LiteralPath $stateStage -Destination $statePath -Force
    & icacls $statePath /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(R)' | Out-Null
    if ($LASTEXITCODE -ne 0) { throw 'Could not protect the FloDrive machine-state file.' }

    if (__DELETE__) {
        # This option is never automatic. Do it while the recovery tasks/scripts still exist so
        # a failed explicit deletion can still roll the machine back to VHD mode.
        Remove-Item -LiteralPath $vhd -Force -ErrorAction Stop
    }

    Unregister-ScheduledTask -TaskName '__TASK__' -Confirm:$false -ErrorAction SilentlyContinue
    Unregister-ScheduledTask -TaskName '__WATCHTASK__' -Confirm:$false -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $mountScript -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $mountScriptBak -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $watchScript -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $watchScriptBak -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $pauseMarker -Force -ErrorAction SilentlyContinue

    try {
        Remove-Item -Path ('HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\' + $letter) -Recurse -Force -ErrorAction SilentlyContinue
        $labelKey = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\' + $letter + '\DefaultLabel'
        New-Item -Path $labelKey -Force | Out-Null
        Set-ItemProperty -Path $labelKey -Name '(default)' -Value '__LABEL__'
    } catch {}
}
catch {
    $failure = $_.Exception.Message
    Remove-Item -LiteralPath $stateStage -Force -ErrorAction SilentlyContinue

    if ($attemptedLive -and ((Get-LiveSubstTarget) -ieq $backing)) {
        $removeOutput = @(& subst.exe ($letter + ':') /D 2>&1)
    }
    if ($attemptedPersistent -and ((Get-PersistentTarget) -ieq $expectedPersistent)) {
        Remove-ItemProperty -LiteralPath $dos -Name ($letter + ':') -ErrorAction SilentlyContinue
    }

    if (Test-Path -LiteralPath $vhd) {
        try {
            $recoveryState = $statePath + '.' + [guid]::NewGuid().ToString('N') + '.recovery'
            @{ letter = $letter; vhdPath = $vhd; mode = 'vhdx' } | ConvertTo-Json |
                Set-Content -LiteralPath $recoveryState -Encoding UTF8
            Move-Item -LiteralPath $recoveryState -Destination $statePath -Force
            & icacls $statePath /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(R)' | Out-Null
        } catch {}
    }

    if (Get-ScheduledTask -TaskName '__TASK__' -ErrorAction SilentlyContinue) {
        Enable-ScheduledTask -TaskName '__TASK__' -ErrorAction SilentlyContinue | Out-Null
    }
    if (Get-ScheduledTask -TaskName '__WATCHTASK__' -ErrorAction SilentlyContinue) {
        Enable-ScheduledTask -TaskName '__WATCHTASK__' -ErrorAction SilentlyContinue | Out-Null
    }

    $mountRecovery = @(& schtasks.exe /Run /TN '__TASK__' 2>&1)
    if ($LASTEXITCODE -ne 0 -and (Test-Path -LiteralPath $mountScript)) {
        & powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File $mountScript
    }
    throw ('FloDrive rollback failed; VHD recovery was requested. ' + $failure)
}
";

    internal const string QDriveLockAwareMarker = "Get-FloImagePartitionAllowingLocked";

    // PowerShell that loads the embedded mutex interop type once and defines
    // Open-FloCoordinationMutex, which opens or creates a mutex restricted to SYSTEM and Administrators.
    internal static string BuildCoordinationMutexFunctions()
    {
        using Stream interopResource =
            typeof(FloDriveDriveMapper).Assembly.GetManifestResourceStream("Syderio.Recovery.MutexInterop.cs")
            ?? throw new InvalidOperationException("The FloDrive mutex compatibility source is missing.");
        // The resource name must match the embedded resource's full manifest name exactly; a null
        // stream becomes an InvalidOperationException before any script text is built.
        using var reader = new StreamReader(interopResource);
        // The C# source goes inside a single-quoted here-string, so PowerShell expands nothing in
        // it, and the line break before '@ puts the terminator at the start of a line as
        // PowerShell requires. The -as [type] check skips Add-Type when the type is already
        // loaded. Open-FloCoordinationMutex tries to open the mutex with Synchronize and Modify
        // rights; otherwise it builds a protected ACL with no inherited rules, granting full
        // control to the LocalSystem (S-1-5-18) and Administrators (S-1-5-32-544) SIDs. It creates
        // the mutex unowned, calls SetSharedIntegrity only when this call created it, and disposes
        // the mutex if that throws.
        return "if (-not ('Syderio.Shared.FloDriveMutexInterop' -as [type])) {\r\n" +
               "Add-Type -TypeDefinition @'\r\n" +
               reader.ReadToEnd() +
               "\r\n'@ -ErrorAction Stop\r\n}\r\n" +
               "function Open-FloCoordinationMutex([string]$name) {\n" +
               "  $required = [Security.AccessControl.MutexRights]::Synchronize -bor [Security.AccessControl.MutexRights]::Modify\n" +
               "  $existing = $null\n" +
               "  if ([Threading.Mutex]::TryOpenExisting($name,$required,[ref]$existing)) { return $existing }\n" +
               "  $security = [Security.AccessControl.MutexSecurity]::new()\n" +
               "  $security.SetAccessRuleProtection($true,$false)\n" +
               "  foreach ($sidText in @('S-1-5-18','S-1-5-32-544')) {\n" +
               "    $sid = [Security.Principal.SecurityIdentifier]::new($sidText)\n" +
               "    $security.AddAccessRule([Security.AccessControl.MutexAccessRule]::new($sid,[Security.AccessControl.MutexRights]::FullControl,[Security.AccessControl.AccessControlType]::Allow))\n" +
               "  }\n" +
               "  $created = $false\n" +
               "  $mutex = [Threading.Mutex]::new($false,$name,[ref]$created,$security)\n" +
               "  try {\n" +
               "    if ($created) { [Syderio.Shared.FloDriveMutexInterop]::SetSharedIntegrity($mutex.SafeWaitHandle) }\n" +
               "    return $mutex\n" +
               "  } catch { $mutex.Dispose(); throw }\n" +
               "}";
    }

    /// <summary>
    /// Builds only the arguments for powershell.exe, not the executable name: no profile, no
    /// prompts, hidden window, execution policy bypassed. The script path is wrapped in double
    /// quotes so a path with spaces stays one argument, unlike the unquoted -File paths in the
    /// setup template's task commands.
    /// </summary>
    internal static string DesktopUpdateTaskArguments(string scriptPath)
    {
        // For scriptPath C:\Tools\run.ps1 the result ends with -File "C:\Tools\run.ps1".
        return "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
    }
}

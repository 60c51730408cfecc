/*
 * Generates the PowerShell text for a BitLocker lock on a drive letter backed by a VHDX image: a
 * read-only capability probe, first-time encryption, password unlock, lock, a watchdog body and
 * the scheduled task that runs it. Every generated script embeds the shared guard functions, so
 * one refusal order decides the same exit code in each of them. Templates carry double-underscore
 * placeholders. Fill, or chained Replace calls, substitute these as plain text before the script
 * is run. The second class splices lock-aware lines into existing attach and watchdog line arrays
 * at anchor lines that must occur exactly once, so a locked partition attaches with exit 20 and
 * the watchdog ends that run quietly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Syderio.Modules.FloDrive.Services.QDriveLock
{
    /// <summary>
    /// The PowerShell bodies of the Q: lock feature. These run elevated and are installed per machine.
    /// The shared functions log to a file only, never to the console.
    /// </summary>
    public static class QDriveLockScripts
    {
        // exit 20 is the one "success" the attach script may leave Q: locked; every other nonzero exit stays a failure.
        public const int ExitAttachedLocked = 20;
        /// <summary>
        /// The values 30 to 32, 34 and 35 equal the codes Get-QLockRefusal returns, but those are
        /// written there as literals. Changing a constant here does not change what the scripts
        /// emit. 33 comes only from the enable script.
        /// </summary>
        public const int ExitServer = 30;
        public const int ExitWindowsHome = 31;
        public const int ExitBitLockerUnavailable = 32;
        public const int ExitForeignEncryption = 33;
        public const int ExitNotFloDrive = 34;
        public const int ExitExplicitAlias = 35;
        /// <summary>
        /// Returned when standard input is not JSON or the recovery password fails its pattern. A
        /// password shorter than 32 characters exits with the literal 41 instead, which has no
        /// constant.
        /// </summary>
        public const int ExitBadInput = 40;
        /// <summary>
        /// The unlock script exits with this when Unlock-BitLocker throws. It exits with 52 when
        /// the volume unlocked but failed the identity check; the re-lock is then attempted, and
        /// its failure is only logged.
        /// </summary>
        public const int ExitUnlockFailed = 50;
        public const int ExitUnlockedNotFlo = 52;
        /// <summary>
        /// The lock script writes 60 as a literal. The watchdog keeps its pending state after any
        /// nonzero exit from the lock script, so its next run tries again.
        /// </summary>
        public const int ExitLockFailed = 60;

        /// <summary>
        /// The watchdog invokes the script at this path through Windows PowerShell, and the
        /// registration script sets its ACL, so both read this one constant.
        /// </summary>
        public const string LockScriptPath = @"C:\ProgramData\Syderio\Lock-QDrive.ps1";

        // Windows editions that have no BitLocker; the editions are named rather than detected by probing.
        public static readonly string[] HomeEditionIds = new[] { "Core", "CoreN", "CoreSingleLanguage", "CoreCountrySpecific" };

        /// <summary>
        /// Plain text replacement, with no escaping except for the VHDX path. In that path each
        /// single quote is doubled because the templates place it inside a single-quoted literal:
        /// C:\It's.vhdx becomes C:\It''s.vhdx. The edition ids become 'Core','CoreN',... for use
        /// inside @( ). Placeholders absent from a template are simply left alone.
        /// </summary>
        private static string Fill(string template, char letter, string vhdPath)
        {
            return template
                .Replace("__LETTER__", letter.ToString())
                .Replace("__VHDX__", vhdPath.Replace("'", "''"))
                .Replace("__LOG__", @"C:\ProgramData\Syderio\qdrive-lock.log")
                .Replace("__SERVER_MARKER__", @"C:\ProgramData\Syderio\FloDriveServer")
                .Replace("__HOME_IDS__", "'" + string.Join("','", HomeEditionIds) + "'");
        }

        // Shared by every script here: QL logs to a file only; Get-QLockRefusal makes the refusal identical in the probe,
        // enable, unlock, lock and watchdog scripts.
        internal static string GuardFunctions()
        {
            // The functions read script-scope $letter and $vhdx, so every host script must set
            // both before this text runs. The result must also pass through Fill to resolve
            // __LOG__, __SERVER_MARKER__ and __HOME_IDS__. Get-QLockRefusal checks in a fixed
            // order and returns the first hit as (code, reason), or $null. A server on a Home
            // edition therefore reports 30, not 31. The partition fallback calls
            // Get-FloDataPartition and Get-FloImageDisk, which the host script must also define.
            return
                "function QL($m) { try { Add-Content -LiteralPath '__LOG__' -Value ((Get-Date -Format o) + '  ' + $m) } catch { } }\n" +
                "function Test-QLockExplicitAlias {\n" +
                "  $prefix = $letter + ':\\: =>'\n" +
                "  $live = @(& subst.exe 2>$null) | Where-Object { $_.TrimStart().StartsWith($prefix, [StringComparison]::OrdinalIgnoreCase) } | Select-Object -First 1\n" +
                "  if ($live) { return $true }\n" +
                "  $item = Get-ItemProperty -LiteralPath 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\DOS Devices' -Name ($letter + ':') -ErrorAction SilentlyContinue\n" +
                "  if ($item -and $item.PSObject.Properties[$letter + ':'] -and -not [string]::IsNullOrWhiteSpace([string]$item.PSObject.Properties[$letter + ':'].Value)) { return $true }\n" +
                "  return $false\n" +
                "}\n" +
                "function Test-QLockVhdxState {\n" +
                "  $statePath = 'C:\\ProgramData\\Syderio\\flodrive.json'\n" +
                "  if (-not (Test-Path -LiteralPath $statePath -PathType Leaf)) { return $false }\n" +
                "  try { $state = Get-Content -LiteralPath $statePath -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop } catch { return $false }\n" +
                "  if ([string]$state.mode -ne 'vhdx' -or [string]$state.letter -ne $letter) { return $false }\n" +
                "  try { return ([IO.Path]::GetFullPath([string]$state.vhdPath) -eq [IO.Path]::GetFullPath($vhdx)) } catch { return $false }\n" +
                "}\n" +
                "function Get-QLockEditionId {\n" +
                "  try { return [string](Get-ItemProperty -LiteralPath 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion' -Name EditionID -ErrorAction Stop).EditionID } catch { return '' }\n" +
                "}\n" +
                "function Get-QLockRefusal {\n" +
                "  if (Test-Path -LiteralPath '__SERVER_MARKER__') { return @(30, 'this is the FloDrive server; its Q: is never locked') }\n" +
                "  if (-not (Test-QLockVhdxState)) { return @(34, 'protected machine state does not describe this Flo VHDX drive') }\n" +
                "  if (Test-QLockExplicitAlias) { return @(35, 'Q: is an explicit alias (subst or DOS device), as on the server') }\n" +
                "  if (@(__HOME_IDS__) -contains (Get-QLockEditionId)) { return @(31, 'not available on Windows Home') }\n" +
                "  if (-not (Get-Command -Name 'Enable-BitLocker' -ErrorAction SilentlyContinue)) { return @(32, 'BitLocker is not available on this Windows') }\n" +
                "  return $null\n" +
                "}\n" +
                "function Get-QLockVolumePath($partition) {\n" +
                "  $volumes = @(Get-Volume -Partition $partition -ErrorAction Stop)\n" +
                "  if ($volumes.Count -ne 1 -or [string]::IsNullOrWhiteSpace([string]$volumes[0].Path)) { throw 'The Flo partition has no unique volume path.' }\n" +
                "  return [string]$volumes[0].Path\n" +
                "}\n" +
                "function Get-QLockEncryptableVolume($partition) {\n" +
                "  $path = Get-QLockVolumePath $partition\n" +
                "  $all = @(Get-CimInstance -Namespace 'root/cimv2/Security/MicrosoftVolumeEncryption' -ClassName 'Win32_EncryptableVolume' -ErrorAction Stop)\n" +
                "  $match = @($all | Where-Object { [string]::Equals([string]$_.DeviceID, $path, [StringComparison]::OrdinalIgnoreCase) })\n" +
                "  if ($match.Count -ne 1) { return $null }\n" +
                "  return $match[0]\n" +
                "}\n" +
                "function Test-QLockPartitionLocked($partition) {\n" +
                "  $ev = Get-QLockEncryptableVolume $partition\n" +
                "  if ($null -eq $ev) { return $false }\n" +
                "  $r = Invoke-CimMethod -InputObject $ev -MethodName GetLockStatus -ErrorAction Stop\n" +
                "  return ([int]$r.ReturnValue -eq 0 -and [int]$r.LockStatus -eq 1)\n" +
                "}\n" +
                "function Get-FloImagePartitionAllowingLocked($image) {\n" +
                "  # The normal check needs NTFS and the FloDrive label, which a locked BitLocker volume cannot show. Accept a locked volume on image\n" +
                "  # identity alone: the attached image, its GPT disk (never boot/system) and its single Basic Data partition.\n" +
                "  try { return @{ Partition = (Get-FloDataPartition $image); Locked = $false } }\n" +
                "  catch {\n" +
                "    $first = $_\n" +
                "    $disk = Get-FloImageDisk $image\n" +
                "    $basic = [guid]'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'\n" +
                "    $parts = @(Get-Partition -DiskNumber $disk.Number -ErrorAction Stop | Where-Object { -not $_.IsBoot -and -not $_.IsSystem -and ([guid][string]$_.GptType) -eq $basic })\n" +
                "    if ($parts.Count -ne 1) { throw $first }\n" +
                "    if (-not (Test-QLockPartitionLocked $parts[0])) { throw $first }\n" +
                "    return @{ Partition = $parts[0]; Locked = $true }\n" +
                "  }\n" +
                "}";
        }

        /// <summary>The live capability probe behind QDriveLockProbe (reads only; touches nothing).</summary>
        public static string BuildProbeScript(char letter, string vhdPath)
        {
            // Each capability is probed independently. Then a refusal wins; failing that, a
            // missing Win32_EncryptableVolume class gives 32 with its own reason; only otherwise
            // is available true. The script writes one compressed JSON line and ends with exit 0
            // on its normal path, so callers must read code and reason from the JSON rather than
            // from the exit code.
            return Fill(
                "$ErrorActionPreference = 'Stop'\n" +
                "$letter = '__LETTER__'\n" +
                "$vhdx = '__VHDX__'\n" +
                GuardFunctions() + "\n" +
                // Get-CimClass throwing only means BitLocker cannot run here; it still reports as unavailable with a reason.
                "$result = [ordered]@{ editionId = (Get-QLockEditionId); home = $false; bitLockerCmdlets = $false; encryptableVolumeClass = $false; server = $false; explicitAlias = $false; vhdxState = $false; available = $false; code = 0; reason = '' }\n" +
                "$result.home = @(__HOME_IDS__) -contains $result.editionId\n" +
                "$result.bitLockerCmdlets = [bool](Get-Command -Name 'Enable-BitLocker' -ErrorAction SilentlyContinue)\n" +
                "try { $result.encryptableVolumeClass = [bool](Get-CimClass -Namespace 'root/cimv2/Security/MicrosoftVolumeEncryption' -ClassName 'Win32_EncryptableVolume' -ErrorAction Stop) } catch { }\n" +
                "$result.server = Test-Path -LiteralPath '__SERVER_MARKER__'\n" +
                "$result.explicitAlias = Test-QLockExplicitAlias\n" +
                "$result.vhdxState = Test-QLockVhdxState\n" +
                "$refusal = Get-QLockRefusal\n" +
                "if ($null -ne $refusal) { $result.code = [int]$refusal[0]; $result.reason = [string]$refusal[1] }\n" +
                "elseif (-not $result.encryptableVolumeClass) { $result.code = 32; $result.reason = 'BitLocker volume information is not available' }\n" +
                "else { $result.available = $true }\n" +
                "[Console]::Out.WriteLine(($result | ConvertTo-Json -Compress))\n" +
                "exit 0",
                letter, vhdPath);
        }

        /// <summary>
        /// First-time encryption of the already-provisioned drive: used space only, and only onto a volume that shows no
        /// protection Syderio did not make - a resume of our own run is recognised by the same recovery password.
        /// Both passwords arrive as JSON on standard input; the password protector is added after encryption has started.
        /// </summary>
        public static string BuildEnableScript(char letter, string vhdPath)
        {
            // Input is parsed and validated before any refusal check. The recovery password must
            // be eight dash-joined groups of six digits. The image's data partition must carry the
            // letter. Only a FullyDecrypted volume with no protectors receives Enable-BitLocker.
            // Any other volume continues only if exactly one recovery-password protector equals
            // the supplied one, so a rerun resumes rather than refuses. The password protector is
            // added only when none exists, and auto-unlock is cleared best-effort. A final read
            // must find both protector types. Done logs, prints JSON and exits with its code.
            return Fill(
                "$ErrorActionPreference = 'Stop'\n" +
                "$letter = '__LETTER__'\n" +
                "$vhdx = '__VHDX__'\n" +
                "$mp = $letter + ':'\n" +
                FloDriveDriveMapper.BuildStorageIdentityFunctions() + "\n" +
                GuardFunctions() + "\n" +
                "function Done($code, $ok, $msg) { QL ('SUMMARY: Q lock enable ' + $(if ($ok) { 'ok' } else { 'refused' }) + ': ' + $msg); [Console]::Out.WriteLine((([ordered]@{ ok = $ok; code = $code; reason = $msg }) | ConvertTo-Json -Compress)); exit $code }\n" +
                "$line = [Console]::In.ReadLine()\n" +
                "try { $secret = $line | ConvertFrom-Json -ErrorAction Stop } catch { Done " + ExitBadInput + " $false 'standard input is not JSON' }\n" +
                "$line = $null\n" +
                "$rp = [string]$secret.recoveryPassword\n" +
                "$pw = [string]$secret.unlockPassword\n" +
                "$secret = $null\n" +
                "if ($rp -notmatch '^([0-9]{6}-){7}[0-9]{6}$') { Done " + ExitBadInput + " $false 'malformed recovery password' }\n" +
                "if ($pw.Length -lt 32) { Done 41 $false 'unlock password too short' }\n" +
                "$refusal = Get-QLockRefusal\n" +
                "if ($null -ne $refusal) { Done ([int]$refusal[0]) $false ([string]$refusal[1]) }\n" +
                "try {\n" +
                "  $image = Get-DiskImage -ImagePath $vhdx -ErrorAction Stop\n" +
                "  $part = Get-FloDataPartition $image\n" +
                "  if ([string]$part.DriveLetter -ne $letter) { Done " + ExitNotFloDrive + " $false 'the Flo partition is not on Q:' }\n" +
                "} catch { Done " + ExitNotFloDrive + " $false ('Q: is not confirmed as the Flo VHDX drive: ' + $_.Exception.Message) }\n" +
                "$bv = Get-BitLockerVolume -MountPoint $mp -ErrorAction Stop\n" +
                "$protectors = @($bv.KeyProtector)\n" +
                "if ([string]$bv.VolumeStatus -ne 'FullyDecrypted' -or $protectors.Count -gt 0) {\n" +
                "  $ours = @($protectors | Where-Object { [string]$_.KeyProtectorType -eq 'RecoveryPassword' -and [string]$_.RecoveryPassword -eq $rp })\n" +
                "  if ($ours.Count -ne 1) { Done " + ExitForeignEncryption + " $false 'Q: already has BitLocker protection Syderio did not make; not touched' }\n" +
                "  QL 'Q lock enable: resuming on a volume that already carries this recovery password'\n" +
                "} else {\n" +
                "  QL ('Q lock enable: starting XtsAes256 used-space encryption on ' + $mp)\n" +
                "  Enable-BitLocker -MountPoint $mp -EncryptionMethod XtsAes256 -UsedSpaceOnly -RecoveryPasswordProtector -RecoveryPassword $rp -ErrorAction Stop | Out-Null\n" +
                "}\n" +
                "$bv = Get-BitLockerVolume -MountPoint $mp -ErrorAction Stop\n" +
                "if (@($bv.KeyProtector | Where-Object { [string]$_.KeyProtectorType -eq 'Password' }).Count -eq 0) {\n" +
                "  $secure = ConvertTo-SecureString -String $pw -AsPlainText -Force\n" +
                "  Add-BitLockerKeyProtector -MountPoint $mp -PasswordProtector -Password $secure -ErrorAction Stop | Out-Null\n" +
                "  $secure = $null\n" +
                "}\n" +
                "$pw = $null; $rp = $null\n" +
                "try { Disable-BitLockerAutoUnlock -MountPoint $mp -ErrorAction Stop | Out-Null } catch { QL ('auto-unlock was not on or could not be cleared: ' + $_.Exception.Message) }\n" +
                "$bv = Get-BitLockerVolume -MountPoint $mp -ErrorAction Stop\n" +
                "$types = @($bv.KeyProtector | ForEach-Object { [string]$_.KeyProtectorType })\n" +
                "if (-not ($types -contains 'RecoveryPassword') -or -not ($types -contains 'Password')) { Done " + ExitForeignEncryption + " $false ('protectors incomplete after enable: ' + ($types -join ',')) }\n" +
                "Done 0 $true ('encryption ' + [string]$bv.VolumeStatus + '; protectors ' + ($types -join ','))",
                letter, vhdPath);
        }

        /// <summary>
        /// The password-gated unlock: the unlock password arrives as JSON on standard input; after unlocking, Q: is locked
        /// again if it does not prove to be the Flo volume.
        /// </summary>
        public static string BuildUnlockScript(char letter, string vhdPath)
        {
            // The volume is unlocked only when BitLocker reports Locked; an already unlocked
            // volume goes straight to verification. Test-QLockUnlockedIsFlo requires the image's
            // data partition to hold the letter. When the state file has a volumeSerial, the live
            // Win32_LogicalDisk serial must also match it case-insensitively; an empty stored
            // serial passes on the letter alone. Any exception during verification counts as a
            // mismatch, so the volume is force-locked again and the script exits 52.
            return Fill(
                "$ErrorActionPreference = 'Stop'\n" +
                "$letter = '__LETTER__'\n" +
                "$vhdx = '__VHDX__'\n" +
                "$mp = $letter + ':'\n" +
                FloDriveDriveMapper.BuildStorageIdentityFunctions() + "\n" +
                GuardFunctions() + "\n" +
                "function Test-QLockUnlockedIsFlo {\n" +
                "  try {\n" +
                "    $image = Get-DiskImage -ImagePath $vhdx -ErrorAction Stop\n" +
                "    $part = Get-FloDataPartition $image\n" +
                "    if ([string]$part.DriveLetter -ne $letter) { return $false }\n" +
                "    $state = Get-Content -LiteralPath 'C:\\ProgramData\\Syderio\\flodrive.json' -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop\n" +
                "    $expected = ([string]$state.volumeSerial).Trim()\n" +
                "    if ([string]::IsNullOrWhiteSpace($expected)) { return $true }\n" +
                "    $live = Get-CimInstance -ClassName Win32_LogicalDisk -Filter (\"DeviceID='\" + $letter + \":'\") -ErrorAction Stop\n" +
                "    return ($live -and [string]::Equals(([string]$live.VolumeSerialNumber).Trim(), $expected, [StringComparison]::OrdinalIgnoreCase))\n" +
                "  } catch { QL ('unlock verification failed: ' + $_.Exception.Message); return $false }\n" +
                "}\n" +
                "$line = [Console]::In.ReadLine()\n" +
                "try { $secret = $line | ConvertFrom-Json -ErrorAction Stop } catch { QL 'unlock refused: standard input is not JSON'; exit " + ExitBadInput + " }\n" +
                "$line = $null\n" +
                "$pw = [string]$secret.unlockPassword\n" +
                "$secret = $null\n" +
                "if ($pw.Length -lt 32) { QL 'unlock refused: password too short'; exit 41 }\n" +
                "$refusal = Get-QLockRefusal\n" +
                "if ($null -ne $refusal) { QL ('unlock refused: ' + [string]$refusal[1]); exit ([int]$refusal[0]) }\n" +
                "$bv = Get-BitLockerVolume -MountPoint $mp -ErrorAction Stop\n" +
                "if ([string]$bv.LockStatus -eq 'Locked') {\n" +
                "  try {\n" +
                "    $secure = ConvertTo-SecureString -String $pw -AsPlainText -Force\n" +
                "    Unlock-BitLocker -MountPoint $mp -Password $secure -ErrorAction Stop | Out-Null\n" +
                "    $secure = $null\n" +
                "  } catch { QL ('SUMMARY: Q unlock FAILED: ' + $_.Exception.Message); exit " + ExitUnlockFailed + " }\n" +
                "}\n" +
                "$pw = $null\n" +
                "if (-not (Test-QLockUnlockedIsFlo)) {\n" +
                "  QL 'SUMMARY: Q unlocked but it is not the Flo volume; locking again'\n" +
                "  try { Lock-BitLocker -MountPoint $mp -ForceDismount -ErrorAction Stop | Out-Null } catch { QL ('re-lock failed: ' + $_.Exception.Message) }\n" +
                "  exit " + ExitUnlockedNotFlo + "\n" +
                "}\n" +
                "QL 'SUMMARY: Q unlocked for the signed-in Syderio session'\n" +
                "exit 0",
                letter, vhdPath);
        }

        /// <summary>
        /// Locks Q: on the re-verified rules (refused, not encrypted or already locked is skipped).
        /// Graceful by default, forced with -Force; exit 60 when the lock did not complete.
        /// </summary>
        public static string BuildLockScript(char letter, string vhdPath)
        {
            // Declares its own -Force switch because the watchdog runs it as a separate process
            // with -File. After the shared refusal, both a FullyDecrypted volume and an already
            // locked one exit 0, so the exit code does not tell a skip from a lock. Without -Force
            // there is no -ForceDismount, so a failed Lock-BitLocker ends in exit 60.
            return Fill(
                "param([switch]$Force)\n" +
                "$ErrorActionPreference = 'Stop'\n" +
                "$letter = '__LETTER__'\n" +
                "$vhdx = '__VHDX__'\n" +
                "$mp = $letter + ':'\n" +
                GuardFunctions() + "\n" +
                "$refusal = Get-QLockRefusal\n" +
                "if ($null -ne $refusal) { QL ('lock refused: ' + [string]$refusal[1]); exit ([int]$refusal[0]) }\n" +
                "$bv = Get-BitLockerVolume -MountPoint $mp -ErrorAction Stop\n" +
                "if ([string]$bv.VolumeStatus -eq 'FullyDecrypted') { QL 'lock skipped: Q is not encrypted'; exit 0 }\n" +
                "if ([string]$bv.LockStatus -eq 'Locked') { exit 0 }\n" +
                "try {\n" +
                "  if ($Force) { Lock-BitLocker -MountPoint $mp -ForceDismount -ErrorAction Stop | Out-Null; QL 'SUMMARY: Q locked (forced; open files were closed)' }\n" +
                "  else { Lock-BitLocker -MountPoint $mp -ErrorAction Stop | Out-Null; QL 'SUMMARY: Q locked' }\n" +
                "  exit 0\n" +
                "} catch { QL ('Q lock did not complete (files may be open): ' + $_.Exception.Message); exit 60 }",
                letter, vhdPath);
        }

        /// <summary>
        /// The watchdog body only (registration is separate). It runs the lock agent on a request or a scheduled check, and
        /// locks Q: once no interactive Syderio runs or the allowance has ended for longer than the grace period (120 s by
        /// default, at least 30 s); the lock is forced once forceAfterSeconds more have passed. The agent is stopped after 120 s.
        /// </summary>
        public static string BuildWatcherScript(char letter, string vhdPath, string agentExePath, int graceSeconds = 120, int forceAfterSeconds = 600)
        {
            // The floor is the value of ExitServer, which is 30, so changing that exit code would
            // move this floor too. For example, 10 becomes 30 and 45 is kept.
            if (graceSeconds < ExitServer) { graceSeconds = ExitServer; }
            // A negative value becomes 0, which turns forcing off because -Force is added only
            // when forceAfterSeconds is above zero. With the defaults and a pending state written
            // at t=0, runs before t=120 s do nothing. From t=120 s each run starts a graceful lock
            // until one exits 0. From t=720 s the lock script gets -Force.
            if (forceAfterSeconds < 0) { forceAfterSeconds = 0; }
            // A refused run exits quietly; with no allowance file, only a waiting unlock request
            // starts the agent. Otherwise the agent runs for either request file, or once
            // nextAgentRunUtc has passed while the volume is locked or the allowance is disabled,
            // and the allowance is then reread. A lock is pending when the volume is encrypted,
            // unlocked, and either no app process in a non-zero session runs from Program Files or
            // allowedUntilUtc has passed. Unparsable times become MinValue, which counts as
            // already past. The first pending run only records pendingSinceUtc; clearing the
            // condition deletes that file, so the grace restarts.
            return Fill(
                "$ErrorActionPreference = 'Stop'\n" +
                "$letter = '__LETTER__'\n" +
                "$vhdx = '__VHDX__'\n" +
                "$mp = $letter + ':'\n" +
                "$agent = '__AGENT__'\n" +
                "$allowanceFile = '__ALLOWANCE__'\n" +
                "$watcherFile = '__WATCHER_STATE__'\n" +
                "$unlockRequest = '__UNLOCK_REQUEST__'\n" +
                "$lockRequest = '__LOCK_REQUEST__'\n" +
                "$lockScript = '__LOCK_SCRIPT__'\n" +
                "$graceSeconds = __GRACE__\n" +
                "$forceAfterSeconds = __FORCE__\n" +
                GuardFunctions() + "\n" +
                // exe location AND interactive session - anything else with the same executable name does not count
                "function Test-InteractiveSyderio {\n" +
                "  $roots = @()\n" +
                "  foreach ($base in @(${env:ProgramFiles(x86)}, $env:ProgramFiles)) { if (-not [string]::IsNullOrWhiteSpace($base)) { $roots += (Join-Path $base 'Syderio\\') } }\n" +
                "  foreach ($p in @(Get-CimInstance -ClassName Win32_Process -Filter \"Name='Syderio.exe'\" -ErrorAction Stop)) {\n" +
                "    if ([int]$p.SessionId -eq 0) { continue }\n" +
                "    $exe = [string]$p.ExecutablePath\n" +
                "    foreach ($r in $roots) { if ($exe.StartsWith($r, [StringComparison]::OrdinalIgnoreCase)) { return $true } }\n" +
                "  }\n" +
                "  return $false\n" +
                "}\n" +
                "function Read-Json($path) { try { if (Test-Path -LiteralPath $path -PathType Leaf) { return (Get-Content -LiteralPath $path -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop) } } catch { QL ('could not read ' + $path + ': ' + $_.Exception.Message) }; return $null }\n" +
                "function Invoke-QLockAgent($why) {\n" +
                "  if (-not (Test-Path -LiteralPath $agent -PathType Leaf)) { QL ('agent missing: ' + $agent); return }\n" +
                "  QL ('running the lock agent: ' + $why)\n" +
                "  $p = Start-Process -FilePath $agent -ArgumentList '__AGENT_ARG__' -PassThru -WindowStyle Hidden\n" +
                "  if (-not $p.WaitForExit(120000)) { try { $p.Kill() } catch { }; QL 'lock agent did not finish within two minutes' }\n" +
                "}\n" +
                "if ($null -ne (Get-QLockRefusal)) { exit 0 }\n" +
                "$allow = Read-Json $allowanceFile\n" +
                "if ($null -eq $allow) {\n" +
                // without an allowance, a waiting unlock request is handed to the agent
                "  if (Test-Path -LiteralPath $unlockRequest) { Invoke-QLockAgent 'first request' }\n" +
                "  exit 0\n" +
                "}\n" +
                "$now = [DateTimeOffset]::UtcNow\n" +
                "$syderio = Test-InteractiveSyderio\n" +
                "$bv = $null\n" +
                "try { $bv = Get-BitLockerVolume -MountPoint $mp -ErrorAction Stop } catch { QL ('BitLocker status of Q unavailable: ' + $_.Exception.Message) }\n" +
                "$locked = ($null -ne $bv -and [string]$bv.LockStatus -eq 'Locked')\n" +
                "$encrypted = ($null -ne $bv -and [string]$bv.VolumeStatus -ne 'FullyDecrypted')\n" +
                "$nextRun = [DateTimeOffset]::MinValue\n" +
                "try { if ($allow.nextAgentRunUtc) { $nextRun = [DateTimeOffset]::Parse([string]$allow.nextAgentRunUtc, [Globalization.CultureInfo]::InvariantCulture) } } catch { }\n" +
                "$wantAgent = (Test-Path -LiteralPath $unlockRequest) -or (Test-Path -LiteralPath $lockRequest) -or ($now -ge $nextRun -and ($locked -or -not [bool]$allow.enabled))\n" +
                "if ($wantAgent) { Invoke-QLockAgent 'request or scheduled check'; $allow = Read-Json $allowanceFile; if ($null -eq $allow) { exit 0 } }\n" +
                "if (-not [bool]$allow.enabled -or -not $encrypted) { if (Test-Path -LiteralPath $watcherFile) { Remove-Item -LiteralPath $watcherFile -Force -ErrorAction SilentlyContinue }; exit 0 }\n" +
                "try { $bv = Get-BitLockerVolume -MountPoint $mp -ErrorAction Stop; $locked = ([string]$bv.LockStatus -eq 'Locked') } catch { }\n" +
                "$until = [DateTimeOffset]::MinValue\n" +
                "try { if ($allow.allowedUntilUtc) { $until = [DateTimeOffset]::Parse([string]$allow.allowedUntilUtc, [Globalization.CultureInfo]::InvariantCulture) } } catch { }\n" +
                "$shouldLock = (-not $locked) -and ((-not $syderio) -or ($now -ge $until))\n" +
                "if (-not $shouldLock) { if (Test-Path -LiteralPath $watcherFile) { Remove-Item -LiteralPath $watcherFile -Force -ErrorAction SilentlyContinue }; exit 0 }\n" +
                "$w = Read-Json $watcherFile\n" +
                "$since = $now\n" +
                "try { if ($w -and $w.pendingSinceUtc) { $since = [DateTimeOffset]::Parse([string]$w.pendingSinceUtc, [Globalization.CultureInfo]::InvariantCulture) } } catch { }\n" +
                "if ($since -gt $now) { $since = $now }\n" +
                "if (-not $w) { (([ordered]@{ pendingSinceUtc = $now.ToString('o'); reason = $(if (-not $syderio) { 'no Syderio session' } else { 'allowance ended' }) }) | ConvertTo-Json -Compress) | Set-Content -LiteralPath $watcherFile -Encoding UTF8; QL ('Q will lock after ' + $graceSeconds + ' seconds unless Syderio returns') ; exit 0 }\n" +
                "$elapsed = ($now - $since).TotalSeconds\n" +
                "if ($elapsed -lt $graceSeconds) { exit 0 }\n" +
                "$windowsPowerShell = Join-Path $env:SystemRoot 'System32\\WindowsPowerShell\\v1.0\\powershell.exe'\n" +
                "$lockArgs = @('-NoProfile', '-NonInteractive', '-ExecutionPolicy', 'Bypass', '-File', $lockScript)\n" +
                "if ($elapsed -ge ($graceSeconds + $forceAfterSeconds) -and $forceAfterSeconds -gt 0) { $lockArgs += '-Force' }\n" +
                "& $windowsPowerShell @lockArgs\n" +
                "if ($LASTEXITCODE -eq 0) { Remove-Item -LiteralPath $watcherFile -Force -ErrorAction SilentlyContinue }\n" +
                "exit 0",
                letter, vhdPath)
                .Replace("__AGENT__", agentExePath.Replace("'", "''"))
                .Replace("__AGENT_ARG__", "--qdrive-lock-agent")
                .Replace("__ALLOWANCE__", @"C:\ProgramData\Syderio\QDriveLock\allowance.json")
                .Replace("__WATCHER_STATE__", @"C:\ProgramData\Syderio\QDriveLock\watcher-state.json")
                .Replace("__UNLOCK_REQUEST__", @"C:\ProgramData\Syderio\FloDriveRequests\qdrive-unlock.request")
                .Replace("__LOCK_REQUEST__", @"C:\ProgramData\Syderio\FloDriveRequests\qdrive-lock.request")
                .Replace("__LOCK_SCRIPT__", LockScriptPath)
                .Replace("__GRACE__", graceSeconds.ToString(CultureInfo.InvariantCulture))
                .Replace("__FORCE__", forceAfterSeconds.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Creates the lock folder, tightens the ACLs of the folder and of the two scripts, and registers the one-minute
        /// SYSTEM task that runs the watchdog.
        /// </summary>
        public static string BuildWatcherRegistrationScript()
        {
            // The folder is created and its inheritance removed first, and a missing script throws
            // before any task exists. Native icacls and schtasks failures are caught through
            // $LASTEXITCODE, because they do not raise PowerShell errors under
            // ErrorActionPreference Stop. The scripts get read and execute for Users but full
            // control only for SYSTEM and Administrators. /F makes a rerun replace the task, and
            // IgnoreNew stops a slow watchdog run from overlapping the next minute's start.
            return
                ("$ErrorActionPreference = 'Stop'\n" +
                "New-Item -ItemType Directory -Path '__FOLDER__' -Force | Out-Null\n" +
                "& icacls '__FOLDER__' /inheritance:r /grant 'SYSTEM:(OI)(CI)(F)' 'Administrators:(OI)(CI)(F)' | Out-Null\n" +
                "if ($LASTEXITCODE -ne 0) { throw 'QDriveLock folder ACL failed' }\n" +
                "foreach ($f in @('__WATCHER__', '__LOCK__')) {\n" +
                "  if (-not (Test-Path -LiteralPath $f)) { throw ('QDriveLock script missing: ' + $f) }\n" +
                "  & icacls $f /inheritance:r /grant 'SYSTEM:(F)' 'Administrators:(F)' 'Users:(RX)' | Out-Null\n" +
                "  if ($LASTEXITCODE -ne 0) { throw ('QDriveLock script ACL failed: ' + $f) }\n" +
                "}\n" +
                "$action = 'powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"__WATCHER__\"'\n" +
                "$out = & schtasks.exe /Create /F /TN '__TASK__' /SC MINUTE /MO 1 /RU SYSTEM /RL HIGHEST /TR $action 2>&1\n" +
                "if ($LASTEXITCODE -ne 0) { throw ('FloDriveQLock task registration failed: ' + ($out -join ' | ')) }\n" +
                // the watchdog must keep running on battery and catch up on missed one-minute instances
                "Set-ScheduledTask -TaskName '__TASK__' -Settings (New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable -MultipleInstances IgnoreNew) | Out-Null\n" +
                "exit 0")
                .Replace("__FOLDER__", @"C:\ProgramData\Syderio\QDriveLock")
                .Replace("__WATCHER__", @"C:\ProgramData\Syderio\Watch-QDriveLock.ps1")
                .Replace("__LOCK__", LockScriptPath)
                .Replace("__TASK__", "FloDriveQLock");
        }

        // The attach script's partition line is replaced by these: a locked Flo partition gets its letter and the script exits 20.
        internal static string[] MountLockedBranchLines(char letter)
        {
            // The branch depends on the attach script's $di, $letter and L function, and on the
            // lock-aware functions woven in before it. A locked partition is refused with exit 3
            // when more than one partition holds the letter or a different disk and partition
            // holds it. Otherwise it is given the letter if needed and ends with exit 20. An
            // unlocked partition falls through with $part set, as the replaced line would have
            // left it. The C# letter is interpolated unquoted as the -NewDriveLetter argument.
            return new[]
            {
                "    $qlockFound = Get-FloImagePartitionAllowingLocked $di",
                "    $part = $qlockFound.Partition",
                "    if ($qlockFound.Locked) {",
                "      $stage = 'Assign-LockedFloPartition'",
                "      $lockedClaims = @(Get-Partition -ErrorAction Stop | Where-Object { [string]$_.DriveLetter -eq $letter })",
                "      if ($lockedClaims.Count -gt 1 -or ($lockedClaims.Count -eq 1 -and ($lockedClaims[0].DiskNumber -ne $part.DiskNumber -or $lockedClaims[0].PartitionNumber -ne $part.PartitionNumber))) { L 'SUMMARY: Q FAILED: the drive letter belongs to another disk (locked Flo drive)'; exit 3 }",
                $"      if ([string]$part.DriveLetter -ne $letter) {{ Set-Partition -DiskNumber $part.DiskNumber -PartitionNumber $part.PartitionNumber -NewDriveLetter {letter} -ErrorAction Stop }}",
                "      L 'SUMMARY: Q attached and locked; waiting for Syderio to unlock'",
                "      exit " + ExitAttachedLocked.ToString(),
                "    }"
            };
        }

        /// <summary>
        /// Builds one block for the attach and watchdog scripts: the guard functions plus
        /// Test-QLockLockedByDesign. Weaving places the block after the storage identity functions,
        /// so the host script defines Get-FloDataPartition before this block runs.
        /// </summary>
        internal static string LockAwareFunctions(char letter, string vhdPath)
        {
            // Fill resolves the log, server-marker and edition placeholders in the guard text. The
            // allowance placeholder was already replaced inside WatchdogLockedProbeFunction. The
            // functions still read $letter and $vhdx from the host script.
            return Fill(GuardFunctions() + "\n" + WatchdogLockedProbeFunction(), letter, vhdPath);
        }

        /// <summary>
        /// Returns true only when several conditions all hold. An allowance file must exist, and
        /// the image's partition must have been accepted because it is locked. Exactly one
        /// partition on the machine must hold the letter, and it must be that partition. Any
        /// exception yields false. The watchdog weaving maps true to 'LockedByDesign', so a
        /// deliberately locked drive is not reported as foreign.
        /// </summary>
        internal static string WatchdogLockedProbeFunction()
        {
            // This allowance path is written separately from the one in BuildWatcherScript. The
            // two must stay equal for the probe and the watcher to read the same file.
            return
                ("function Test-QLockLockedByDesign {\n" +
                "  try {\n" +
                "    if (-not (Test-Path -LiteralPath '__ALLOWANCE__' -PathType Leaf)) { return $false }\n" +
                "    $image = Get-DiskImage -ImagePath $vhdx -ErrorAction Stop\n" +
                "    $found = Get-FloImagePartitionAllowingLocked $image\n" +
                "    if (-not $found.Locked) { return $false }\n" +
                "    $claims = @(Get-Partition -ErrorAction Stop | Where-Object { [string]$_.DriveLetter -eq $letter })\n" +
                "    return ($claims.Count -eq 1 -and $claims[0].DiskNumber -eq $found.Partition.DiskNumber -and $claims[0].PartitionNumber -eq $found.Partition.PartitionNumber)\n" +
                "  } catch { return $false }\n" +
                "}")
                .Replace("__ALLOWANCE__", @"C:\ProgramData\Syderio\QDriveLock\allowance.json");
        }
    }

    // the anchor inserters, readable without the generator
    internal static class QDriveLockScriptWeaving
    {
        /// <summary>
        /// Anchors are matched as whole array elements, leading spaces included. Any change to the
        /// text or indentation of the matching generated line makes weaving throw.
        /// </summary>
        internal const string MountPartitionAnchor = "    $part = Get-FloDataPartition $di";
        /// <summary>
        /// Execution reaches the line after this only when exactly one partition claims the letter.
        /// The locked-by-design check is inserted there.
        /// </summary>
        internal const string WatchdogProbeForeignAnchor = "  if ($qClaims.Count -ne 1) { return 'Foreign' }";
        /// <summary>
        /// The inserted exit follows the probe call, so nothing after the probe runs for a
        /// locked-by-design drive.
        /// </summary>
        internal const string WatchdogProbeCallAnchor = "$probe = Get-FloDriveProbe";
        /// <summary>
        /// The inserted check follows this capture, so an attach exit of 20 ends the watchdog run
        /// with exit 0 before later lines see it.
        /// </summary>
        internal const string WatchdogMountExitAnchor = "$mountExit = $LASTEXITCODE";

        /// <summary>
        /// With aware false the caller's array comes back unchanged. Otherwise a copy is edited, so
        /// a throwing anchor lookup leaves the input intact.
        /// </summary>
        public static string[] Mount(bool aware, char letter, string vhdPath, string[] lines)
        {
            if (!aware) { return lines; }
            var list = new List<string>(lines);
            // The whole output of BuildStorageIdentityFunctions serves as the anchor, so it must
            // equal exactly one element of lines. The inserted block is likewise a single
            // multi-line element.
            InsertAfter(list, FloDriveDriveMapper.BuildStorageIdentityFunctions(), QDriveLockScripts.LockAwareFunctions(letter, vhdPath));
            int index = IndexOf(list, MountPartitionAnchor);
            // The index is looked up after the first insertion. RemoveAt then InsertRange at that
            // index puts the branch where the removed line stood.
            list.RemoveAt(index);
            list.InsertRange(index, QDriveLockScripts.MountLockedBranchLines(letter));
            return list.ToArray();
        }

        /// <summary>
        /// Makes four single-element insertions, each located afresh on the growing list, so
        /// earlier insertions cannot misplace later ones. A missing or repeated anchor throws
        /// before anything is returned.
        /// </summary>
        public static string[] Watchdog(bool aware, char letter, string vhdPath, string[] lines)
        {
            if (!aware) { return lines; }
            var list = new List<string>(lines);
            InsertAfter(list, FloDriveDriveMapper.BuildStorageIdentityFunctions(), QDriveLockScripts.LockAwareFunctions(letter, vhdPath));
            InsertAfter(list, WatchdogProbeForeignAnchor, "  if (Test-QLockLockedByDesign) { return 'LockedByDesign' }");
            InsertAfter(list, WatchdogProbeCallAnchor, "if ($probe -eq 'LockedByDesign') { exit 0 }");
            // ExitAttachedLocked is joined in by concatenation, so this check follows the
            // constant's value.
            InsertAfter(list, WatchdogMountExitAnchor, "if ($mountExit -eq " + QDriveLockScripts.ExitAttachedLocked + ") { L 'SUMMARY: Q attached and locked by design (QDriveLock); waiting for Syderio'; exit 0 }");
            return list.ToArray();
        }

        /// <summary>
        /// Requires the anchor exactly once. IndexOf finds the first equal element and LastIndexOf
        /// the last, and the two differ when the anchor repeats. An anchor at elements 5 and 12
        /// throws, as does an absent one (-1). Matching uses ordinal string equality.
        /// </summary>
        private static int IndexOf(List<string> list, string anchor)
        {
            int index = list.IndexOf(anchor);
            if (index < 0 || list.LastIndexOf(anchor) != index)
            {
                // The anchor is trimmed only for the message; matching stays exact.
                throw new InvalidOperationException("QDriveLock script anchor not found exactly once: " + anchor.Trim());
            }
            return index;
        }

        private static void InsertAfter(List<string> list, string anchor, string line)
        {
            // Inserts at the anchor index plus one, so the new element directly follows the anchor
            // even when it contains several script lines.
            list.Insert(IndexOf(list, anchor) + 1, line);
        }
    }
}

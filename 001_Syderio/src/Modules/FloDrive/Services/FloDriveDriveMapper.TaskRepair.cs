using System;
using System.IO;
using Syderio.Helpers;

namespace Syderio.Modules.FloDrive.Services;

public static partial class FloDriveDriveMapper
{
    /// <summary>
    /// The hidden --repair-flodrive-tasks action, started with an administrator prompt: re-creates
    /// the FloDriveMount task (and its logon trigger) and the Desktop Update task, the same
    /// fragments the watchdog runs, logging to the mount log. On success the marker records this
    /// version, so the offer is not made again until the next version.
    /// </summary>
    public static bool RepairMachineTasksElevated()
    {
        try
        {
            string script = string.Join("\r\n",
                "$ErrorActionPreference = 'Stop'",
                "$mount = '" + FloMountScriptPath.Replace("'", "''") + "'",
                "$log = 'C:\\ProgramData\\Syderio\\flodrive-mount.log'",
                "function L($m) { try { Add-Content -LiteralPath $log -Value ((Get-Date -Format o) + '  task-repair  ' + $m) } catch { } }",
                BuildWatchdogMountTaskRepair(),
                BuildDesktopUpdateTaskSetup(null),
                "if ($null -eq (Get-ScheduledTask -TaskPath '\\' -TaskName 'FloDriveMount' -ErrorAction SilentlyContinue)) { exit 1 }");
            RunPowerShellElevated(script);
            Directory.CreateDirectory(Path.GetDirectoryName(FloDriveTaskRepairPolicy.MarkerPath)!);
            File.WriteAllText(FloDriveTaskRepairPolicy.MarkerPath,
                FloDriveTaskRepairPolicy.MarkerText(Syderio.App.AppVersion, DateTime.UtcNow));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[FloDrive] the machine task repair failed: " + ex.Message);
            return false;
        }
    }
}

namespace Syderio.Services.DesktopUpdate;

/// <summary>
/// Where the desktop updater keeps its scripts and the handshake files it shares with the desktop.
///
/// The machine folder is passed in, so a test can point these paths at a folder it owns.
/// </summary>
public sealed class DesktopUpdatePaths
{
    /// <summary>The scheduled task that runs the updater.</summary>
    public const string TaskName = "Syderio - Desktop Update";

    /// <summary>The folder under the machine folder that the desktop and the updater share.</summary>
    public const string ScriptFolderName = "DesktopUpdate";

    /// <summary>The updater script.</summary>
    public const string ScriptFileName = "Syderio-Desktop-Update.ps1";

    /// <summary>The command-line switch for a desktop update.</summary>
    public const string CommandSwitch = "--desktop-update";

    /// <summary>The file name of a request for a desktop-update check.</summary>
    public const string CheckRequestFileName = "desktop-update.request";

    /// <summary>The machine-wide folder the production paths are built on.</summary>
    public const string MachineDirectory = @"C:\ProgramData\Syderio";

    public DesktopUpdatePaths(string machineDirectory)
    {
        MachineDir = machineDirectory;
    }

    public static DesktopUpdatePaths Production { get; } = new(MachineDirectory);

    public string MachineDir { get; }
    /// <summary>
    /// Every handshake file below lives directly in Root; Staged is the one subfolder.
    /// </summary>
    public string Root => Path.Combine(MachineDir, ScriptFolderName);
    public string Staged => Path.Combine(Root, "staged");
    public string LogFile => Path.Combine(Root, "update.log");
    public string CloseRequestFile => Path.Combine(Root, "close-request.json");
    public string SessionsFile => Path.Combine(Root, "sessions.json");
    public string ReadyFile => Path.Combine(Root, "ready.json");
    public string LastRunFile => Path.Combine(Root, "last-run.json");
    public string AttemptFile => Path.Combine(Root, "attempt.json");
    public string RefusedFile => Path.Combine(Root, "refused.json");
    public string SourceFile => Path.Combine(Root, "update-source.txt");

    /// <summary>Where FloDrive drops a request for the desktop to check for a desktop update.</summary>
    public string CheckRequestInbox => Path.Combine(MachineDir, "FloDriveRequests", CheckRequestFileName);
}

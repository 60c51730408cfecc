/*
 * Runs BitLocker operations for one drive letter and VHD path by writing a PowerShell script to
 * disk and running it with Windows PowerShell. Probe, Enable, Unlock and Lock each take their
 * script from QDriveLockScripts and go through Run. Run passes any passwords as one JSON line on
 * standard input rather than as arguments, and returns the script's exit code and output. Probe
 * refuses to run until the deployed mount script is lock-aware, then picks the JSON answer out of
 * the output. IsInstalledSyderioInteractive reports whether the installed app runs in a user
 * session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloDrive.Services.QDriveLock;

public sealed class QDriveLockWindowsMachine : IQDriveLockMachine
{
    private readonly char _letter;
    private readonly string _vhdPath;

    public QDriveLockWindowsMachine(char letter, string vhdPath) 
    { 
        _letter = letter;
        _vhdPath = vhdPath;
    }

    public string MachineName => Environment.MachineName;

    public bool IsServer() => QDriveLockSwitch.IsServerMachine(null);

    public QDriveProbeResult Probe()
    {
        // Checked before any script runs; the refusal carries code 0 and an empty edition.
        if (!FloDriveDriveMapper.DeployedMountScriptIsLockAware())
        {
            return new QDriveProbeResult(false, 0,
                "the boot mount script is not lock-aware yet; run the Syderio repair first", "");
        }
        var result = Run("probe", QDriveLockScripts.BuildProbeScript(_letter, _vhdPath), null, null);
        try
        {
            var line = "";
            // Keeps the last line that starts with '{'. For output
            // "Checking...\n{"available":true,"code":0}", the second line is kept. With no such
            // line, the string stays empty, parsing throws, and the fallback below is returned.
            foreach (var candidate in result.Detail.Split('\n'))
            {
                if (candidate.TrimStart().StartsWith("{", StringComparison.Ordinal)) line = candidate.Trim();
            }
            if (JsonNode.Parse(line) is JsonObject obj)
            {
                // Missing or wrongly typed fields fall back to false, 0 or an empty string instead
                // of failing the probe.
                var available = obj["available"] is JsonValue v1 && v1.TryGetValue<bool>(out var b1) && b1;
                var code = obj["code"] is JsonValue v2 && v2.TryGetValue<int>(out var i1) ? i1 : 0;
                var reason = obj["reason"] is JsonValue v3 && v3.TryGetValue<string>(out var s1) ? s1 ?? "" : "";
                var edition = obj["editionId"] is JsonValue v4 && v4.TryGetValue<string>(out var s2) ? s2 ?? "" : "";
                return new QDriveProbeResult(available, code, reason, edition);
            }
        }
        catch { }
        // Reached when no JSON object could be read; the script's exit code is passed on as the
        // code.
        return new QDriveProbeResult(false, result.ExitCode, "the BitLocker check did not answer", "");
    }

    public QDriveOpResult Enable(string recoveryPassword, string unlockPassword) =>
        Run("enable", QDriveLockScripts.BuildEnableScript(_letter, _vhdPath),
            new JsonObject
            {
                ["recoveryPassword"] = recoveryPassword,
                ["unlockPassword"] = unlockPassword,
            }.ToJsonString(), null);

    public QDriveOpResult Unlock(string unlockPassword) =>
        Run("unlock", QDriveLockScripts.BuildUnlockScript(_letter, _vhdPath),
            new JsonObject { ["unlockPassword"] = unlockPassword }.ToJsonString(), null);

    /// <summary>
    /// -Force reaches the script as a command-line argument; Lock sends nothing on stdin.
    /// </summary>
    public QDriveOpResult Lock(bool force) =>
        Run("lock", QDriveLockScripts.BuildLockScript(_letter, _vhdPath), null, force ? "-Force" : null);

    public bool IsInstalledSyderioInteractive()
    {
        foreach (var process in Process.GetProcessesByName("Syderio"))
        {
            try
            {
                // Session 0 is the non-interactive services session, so copies running there are
                // ignored.
                if (process.SessionId == 0) continue;
                // A process whose details cannot be read is skipped by the catch. Each process is
                // disposed either way.
                if (FloDriveDriveMapper.IsInstalledSyderioPath(process.MainModule?.FileName)) return true;
            }
            catch { }
            finally { process.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// A fixed machine-wide folder. Each operation's script file is rewritten under its own name on
    /// every call.
    /// </summary>
    private static readonly string ScriptFolder = Path.Combine(@"C:\ProgramData\Syderio\QDriveLock", "scripts");

    private static QDriveOpResult Run(string name, string script, string? stdinJson, string? extraArgument)
    {
        Directory.CreateDirectory(ScriptFolder);
        // A script is never passed inline: stdout must hold only the JSON answer.
        var path = Path.Combine(ScriptFolder, name + ".ps1");
        File.WriteAllText(path, script);

        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        // Bypass applies to this process only, so the script file runs whatever the machine's
        // execution policy is.
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-File");
        psi.ArgumentList.Add(path);
        if (extraArgument != null) psi.ArgumentList.Add(extraArgument);

        using var process = Process.Start(psi)!;
        if (stdinJson != null) process.StandardInput.WriteLine(stdinJson);
        // Input is closed even when nothing was written, so a script reading stdin gets end of
        // input instead of waiting.
        process.StandardInput.Close();
        // Both streams are read before waiting, so a full output pipe cannot stall the script
        // while this waits for it to exit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        // Waits ten minutes at most. On timeout the whole process tree is killed and the result
        // has code -1.
        if (!process.WaitForExit(600_000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return new QDriveOpResult(false, -1, "timed out");
        }
        var stdout = stdoutTask.Result;
        var stderr = stderrTask.Result;
        // Success means exit code 0. Detail joins stdout and stderr, which Probe then searches for
        // its JSON line.
        return new QDriveOpResult(process.ExitCode == 0, process.ExitCode, (stdout + " " + stderr).Trim());
    }
}

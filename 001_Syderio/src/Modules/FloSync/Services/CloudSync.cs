namespace Syderio.Modules.FloSync.Services;

/// <summary>The plain defaults of the cloud fetch: a name as it may be shown, and rclone run as it is.</summary>
public static class CloudSync
{
    /// <summary>Text fit to show as a name: control characters dropped, trimmed, at most 64 characters.</summary>
    public static string Sanitize(string? text)
    {
        var clean = new string((text ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length > 64 ? clean[..64] : clean;
    }

    /// <summary>Runs the call with the rclone executable it names.</summary>
    public static Task<RcloneRunResult> RunAsync(RcloneCall call, CancellationToken ct) =>
        RcloneRunner.RunAsync(call.Exe, call.Args, call.Env, call.Timeout, null, ct, call.OnLine, call.Keep);
}

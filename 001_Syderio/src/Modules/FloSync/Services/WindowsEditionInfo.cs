using Microsoft.Win32;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Which Windows a machine is running, and the one fact about it the backup story turns on:
/// Windows Home has no BitLocker, so <c>manage-bde</c> is not there and nothing can be protected
/// or held. Read from registry values, which takes microseconds.
/// </summary>
public static class WindowsEditionInfo
{
    /// <summary>When set, replaces the registry read. Tests only: the registry is a machine fact,
    /// and the tests that care run on whatever edition the test host happens to have.</summary>
    public static Func<(string? Edition, bool? Tpm)>? ReadOverride { get; set; }

    /// <summary>True when the edition is a Home edition ("Core..."): no BitLocker.</summary>
    public static bool IsHome(string? edition)
        => edition is not null && edition.Trim().StartsWith("Core", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A short name for the banner ("Pro"), at most 40 characters. Never empty: an unreadable
    /// edition is "unknown", not blank.
    /// </summary>
    public static string Short(string? edition)
    {
        // Null and whitespace-only both end up as "unknown".
        var e = (edition ?? "").Trim();
        if (e.Length == 0) return "unknown";
        // Checked before the prefix matches, since a Home edition ID starts with "Core".
        if (IsHome(e)) return "Home";
        if (e.StartsWith("Professional", StringComparison.OrdinalIgnoreCase)) return "Pro";
        if (e.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)) return "Enterprise";
        if (e.StartsWith("Education", StringComparison.OrdinalIgnoreCase)) return "Education";
        if (e.StartsWith("Server", StringComparison.OrdinalIgnoreCase)) return "Server";
        // Unrecognised editions are shown as given, cut to 40 characters, for example 50
        // characters become the first 40.
        return e.Length <= 40 ? e : e[..40];
    }

    /// <summary>(Edition, someTpmPresent). Each half is null when it cannot be read. The edition
    /// is the EditionID registry value; the TPM check looks for a known TPM device under the
    /// ACPI enumeration.</summary>
    public static (string? Edition, bool? Tpm) Read()
    {
        // The override wins even off Windows, so tests run on any host.
        if (ReadOverride != null) return ReadOverride();
        string? edition = null;
        bool? tpm = null;
        // The registry is Windows only; elsewhere both halves are reported as unreadable.
        if (!OperatingSystem.IsWindows()) return (null, null);
        try
        {
            using var cv = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            edition = (cv?.GetValue("EditionID") as string)?.Trim();
        }
        catch { /* unreadable is reported as such, which is still not 'Home' */ }
        try
        {
            using var tk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ACPI");
            // A missing ACPI key leaves Tpm null (unknown), not false.
            if (tk != null)
                tpm = tk.GetSubKeyNames().Any(n =>
                    n.Equals("MSFT0101", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("IFX01", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("ATML01", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("BCM01", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("NSC1200", StringComparison.OrdinalIgnoreCase));
        }
        catch { tpm = null; }
        // An empty EditionID reads as null, the same as no value at all.
        return (string.IsNullOrEmpty(edition) ? null : edition, tpm);
    }

    /// <summary>Home is authoritative when the shell could not say, because the shell did not
    /// even look. Any other state is already BitLocker's own answer.</summary>
    public static string StateFor(string shellState, string? edition)
        => shellState == DriveEncryptionStates.Unknown && IsHome(edition)
            ? DriveEncryptionStates.HomeEdition
            : shellState;
}

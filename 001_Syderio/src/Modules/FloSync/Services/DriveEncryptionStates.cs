namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The encryption state words an agent reports per volume, the mapping from the shell's
/// numeric value, and the one wording the pages show for each state.
/// </summary>
public static class DriveEncryptionStates
{
    public const string On = "on";
    public const string Off = "off";
    public const string Encrypting = "encrypting";
    public const string Decrypting = "decrypting";
    public const string Suspended = "suspended";
    public const string Locked = "locked";
    public const string NotEncryptable = "not-encryptable";
    public const string Waiting = "waiting";

    /// <summary>
    /// Windows Home has no BitLocker and no manage-bde, so the agent cannot read a drive's state; it
    /// states that plainly instead of guessing.
    /// </summary>
    public const string HomeEdition = "home";

    /// <summary>State not known.</summary>
    public const string Unknown = "unknown";

    public static string Normalize(string? s)
    {
        var v = (s ?? "").Trim().ToLowerInvariant();
        // Anything outside the known words, including null or empty input, becomes Unknown.
        return All.Contains(v, StringComparer.Ordinal) ? v : Unknown;
    }

    /// <summary>
    /// Integer types of any width are narrowed to int first; a long outside int range, or a
    /// non-integer, maps to Unknown.
    /// </summary>
    public static string FromShellValue(object? value) => (value switch
    {
        int i => (int?)i,
        uint u => (int)u,
        long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
        short s => s,
        ushort u => u,
        byte b => b,
        _ => null,
    }) switch
    {
        1 => On,
        2 => Off,
        3 => Encrypting,
        4 => Decrypting,
        5 => Suspended,
        6 => Locked,
        7 => NotEncryptable,
        8 => Waiting,
        _ => Unknown,
    };

    /// <summary>One place words the state, so the setup page and every button agree on what a
    /// transitional state means. Unknown and unrecognised values read "not available".</summary>
    public static string Text(string state) => Normalize(state) switch
    {
        On          => On,
        Off         => Off,
        Encrypting  => $"turning {On} ({Encrypting})",
        Decrypting  => $"turning {Off} ({Decrypting})",
        Suspended   => $"{On} but paused ({Suspended})",
        Locked      => $"{On} (drive locked)",
        NotEncryptable => "not possible on this drive",
        Waiting     => "ready, waiting for key backup",
        HomeEdition => "not available (Windows Home)",
        _           => "not available",
    };

    /// <summary>
    /// Must list every constant above, or Normalize turns the missing one into Unknown.
    /// </summary>
    private static readonly string[] All =
    {
        On, Off, Encrypting, Decrypting, Suspended, Locked, NotEncryptable, Waiting, HomeEdition, Unknown,
    };
}

/// <summary>
/// One volume a machine's agent reported on. <paramref name="HoldsQ"/> marks the volume that
/// holds Q:.
///
/// <paramref name="Edition"/> and <paramref name="Tpm"/> say what Windows and whether a TPM was
/// found on the machine the state was read on. Both default null: an older agent sends neither,
/// and every caller that builds an entry without them is unchanged.
/// </summary>
public sealed record DriveEncryptionEntry(string Drive, string State, bool HoldsQ, string? Edition = null,
    bool? Tpm = null);

/*
 * Describes where the shared drive lives: a drive letter from D to Z and a server root folder,
 * from which every desktop-side and server-side path is built by appending a fixed relative
 * suffix. The process-wide choice is a single immutable instance held in a static field. Set,
 * Reset and Use swap that instance instead of changing it, and Use hands back a disposable that
 * puts the earlier instance back. The message texts read the current instance each time they are
 * built.
 */
using Microsoft.Win32;

namespace Syderio.Modules.FloSync.Services;

public sealed class CompanyDrive
{
    public const char DefaultLetter = 'Q';
    public const string DefaultServerRoot = @"D:\Prilebex";

    public const char FirstLetter = 'D';
    public const char LastLetter = 'Z';

    private const string TrialRelative = @"\FloSync Test";
    private const string GeneralRegistryRelative = @"\General\SydeRio\FloSync\devices";
    private const string SystemRegistryRelative = @"\Syderio System\Control\devices";
    private const string GeneralHealthRelative = @"\General\SydeRio";
    private const string SystemHealthRelative = @"\Syderio System";
    private const string StoreRelative = @"\.flosync\store\FloSync Test";
    private const string RecycleRelative = @"\.flosync\recycle";
    private const string InternalRelative = @"\.flosync";

    /// <summary>
    /// Built from the same values as DefaultLetter and DefaultServerRoot, so IsDefault is true for
    /// it.
    /// </summary>
    public static CompanyDrive Default { get; } = new('Q', @"D:\Prilebex");

    /// <summary>
    /// Volatile so that a swap made on one thread is seen by readers on others; the instance itself
    /// is never modified.
    /// </summary>
    private static volatile CompanyDrive _current = Default;

    public static CompanyDrive Current => _current;

    public CompanyDrive(char letter, string? serverRoot = null)
    {
        var upper = char.ToUpperInvariant(letter);
        if (!IsValidLetter(upper))
            throw new ArgumentException("The company drive letter must be D to Z.", nameof(letter));

        Letter = upper;
        // Null or blank falls back to the default root. Otherwise trailing backslashes are cut
        // because every relative suffix starts with one: " E:\Data\ " becomes "E:\Data", and
        // ServerFolderPath is then "E:\Data\FloSync Test".
        ServerRoot = string.IsNullOrWhiteSpace(serverRoot)
            ? DefaultServerRoot
            : serverRoot.Trim().TrimEnd('\\');
    }

    public char Letter { get; }

    public string ServerRoot { get; }

    public bool IsDefault => Letter == DefaultLetter
        && string.Equals(ServerRoot, DefaultServerRoot, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Has no trailing slash so that the suffixes join cleanly, for example "Q:" plus the trial
    /// suffix gives "Q:\FloSync Test".
    /// </summary>
    public string Root => Letter + ":";

    public string RootWithSlash => Letter + @":\";

    public string ExplorerName => "FloDrive (" + Root + ")";

    public string DesktopRoot => Root;

    public string DesktopFolderPath => Root + TrialRelative;

    public string DesktopRegistryFolder => Root + GeneralRegistryRelative;

    public string DesktopSystemRegistryFolder => Root + SystemRegistryRelative;

    public string DesktopStorePath => Root + StoreRelative;

    public string DesktopRecycleRoot => Root + RecycleRelative;

    public string LegacyInternalRoot => Root + InternalRelative;

    public string DesktopGeneralData => Root + GeneralHealthRelative;

    public string DesktopSystemFolder => Root + SystemHealthRelative;

    public string ServerFolderPath => ServerRoot + TrialRelative;

    public string ServerRegistryFolder => ServerRoot + GeneralRegistryRelative;

    public string ServerSystemRegistryFolder => ServerRoot + SystemRegistryRelative;

    public string ServerHealthFolder => ServerRoot + GeneralHealthRelative;

    public string ServerSystemHealthFolder => ServerRoot + SystemHealthRelative;

    /// <summary>
    /// Compares character codes, so lowercase letters fail; callers upper-case first.
    /// </summary>
    public static bool IsValidLetter(char c) => c is >= FirstLetter and <= LastLetter;

    public static char? ParseLetter(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Accepts "e", "E:" and "E:\": the backslash is cut before the colon, so "E:\" becomes
        // "E:" and then "E". Anything left longer than one character, such as "EF", gives null.
        var trimmed = text.Trim().TrimEnd('\\').TrimEnd(':');
        if (trimmed.Length != 1) return null;
        var c = char.ToUpperInvariant(trimmed[0]);
        return IsValidLetter(c) ? c : null;
    }

    /// <summary>
    /// The default letter comes first if it is free, then the other free letters from D to Z in
    /// order; with inUse {'q', 'e'} the result starts D, F, G.
    /// </summary>
    public static IReadOnlyList<char> OfferedLetters(IEnumerable<char>? inUse = null)
    {
        var used = new HashSet<char>();
        if (inUse is not null)
            foreach (var c in inUse) used.Add(char.ToUpperInvariant(c));

        var offered = new List<char>();
        if (!used.Contains(DefaultLetter)) offered.Add(DefaultLetter);
        for (var c = FirstLetter; c <= LastLetter; c++)
            if (c != DefaultLetter && !used.Contains(c)) offered.Add(c);
        return offered;
    }

    /// <summary>
    /// Returns false on a bad letter instead of throwing. A null serverRoot keeps the current
    /// server folder, so changing only the letter does not reset it.
    /// </summary>
    public static bool Set(char letter, string? serverRoot = null)
    {
        var upper = char.ToUpperInvariant(letter);
        if (!IsValidLetter(upper)) return false;

        _current = new CompanyDrive(upper, serverRoot ?? _current.ServerRoot);
        return true;
    }

    public static void Reset() => _current = Default;

    /// <summary>
    /// An invalid letter makes the constructor throw before _current is touched.
    /// </summary>
    public static IDisposable Use(char letter, string? serverRoot = null)
    {
        var before = _current;
        _current = new CompanyDrive(letter, serverRoot ?? before.ServerRoot);
        return new Restore(before);
    }

    private sealed class Restore : IDisposable
    {
        private readonly CompanyDrive _before;
        private bool _done;

        public Restore(CompanyDrive before) => _before = before;

        /// <summary>
        /// Restores the instance seen when Use was called, even if something else was set since
        /// then, so nested uses must be disposed in reverse order. A second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _current = _before;
        }
    }

    public override string ToString() => Root + " / " + ServerRoot;

    internal string Describe() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "company drive {0} (server folder {1})", Root, ServerRoot);
}

/// <summary>
/// Each property reads Current when it is called, so the text follows a later Set or Use.
/// </summary>
public static class FloSyncDriveText
{
    public static string NotAvailable =>
        "The Flo drive (" + CompanyDrive.Current.Root + ") is not available right now.";

    public static string WaitingForHealthy =>
        "Waiting for the Flo drive (" + CompanyDrive.Current.Root + ") to be healthy.";

    public static string NotHealthyConnection =>
        "The Flo drive (" + CompanyDrive.Current.Root + ") is not healthy, so the connection was not made.";

    public static string NotHealthyNothingChanged =>
        "The Flo drive (" + CompanyDrive.Current.Root + ") is not healthy, so nothing was changed.";
}

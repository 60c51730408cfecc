using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Epic 12.4: the agent-side reader for signed control files, consulted from the intake paths
/// that use control files (the conflict index and the folder list).
///
/// Two modes:
///
///  OBSERVING (no signer): each new (file, signature) pair is verified against the server
///  public key from the site registry and the pinned key hashes, and the result is logged:
///  verified with its counter, or a warning with the reason. The highest counter seen per file
///  is kept in memory and handed to the next verification.
///
///  COUNTERSIGNING (a server with a signing device key): an accepted access or folders file is
///  signed by the server unless its signature already verifies for these exact bytes.
///
/// A missing verdict is a warning, never refusal: the watcher drops nothing.
/// </summary>
public sealed class ControlWatcher
{
    private readonly string _controlFolder;
    private readonly string _deleteFolder;
    private readonly Func<string?> _serverKey;
    private readonly IReadOnlyList<string>? _pins;
    private readonly ControlSigner? _signer;
    private readonly Action<string> _info;
    private readonly Action<string> _warn;
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _lastKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _lastSeq = new(StringComparer.OrdinalIgnoreCase);

    public ControlWatcher(string controlFolder, Func<string?> serverPublicKey,
        IEnumerable<string>? pinnedKeyHashes = null, ControlSigner? signer = null,
        Action<string>? info = null, Action<string>? warn = null)
    {
        // Normalised once so every Observe compares full paths with no trailing backslash.
        _controlFolder = Path.GetFullPath(controlFolder).TrimEnd('\\');
        _deleteFolder = Path.Combine(_controlFolder, "delete-everywhere");
        _serverKey = serverPublicKey;
        // Copied so later changes to the caller's sequence do not alter the pins.
        _pins = pinnedKeyHashes == null ? null : new List<string>(pinnedKeyHashes);
        _signer = signer;
        _info = info ?? (s => FloSyncLog.WriteInfo(s));
        _warn = warn ?? (s => FloSyncLog.WriteWarn(s));
    }

    /// <summary>The control folder this watcher observes.</summary>
    public string ControlFolder => _controlFolder;

    /// <summary>The signer this watcher countersigns with, or null in observing mode.</summary>
    public ControlSigner? Signer => _signer;

    /// <summary>
    /// The agent's watcher for a site, or null when there is no control file tree to watch
    /// or, on a server, the device key could not be read.
    /// </summary>
    public static ControlWatcher? ForSite(FloSyncSite site)
    {
        try
        {
            if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder)) return null;
            // The control folder is the parent of the registry folder; a trailing backslash is
            // trimmed first so the parent is not the registry folder itself.
            var controlFolder = Path.GetDirectoryName(site.RegistryFolder.TrimEnd('\\'));
            if (controlFolder == null) return null;
            if (site.Kind == FloSyncSiteKind.Server)
            {
                // Countersign with the server's own device key.
                var signer = ControlSigner.ForSite(site);
                if (signer == null) return null; // the device key could not be read
                // A server never verifies incoming files, so its key function returns null and it
                // carries no pins.
                return new ControlWatcher(controlFolder, () => null, null, signer);
            }
            // The SERVER public key is the anchor here, and it lives on the site's OWN
            // registry folder.
            var registry = site.RegistryFolder;
            // The key is read from the registry on each verification, so a key change there takes
            // effect without a new watcher.
            return new ControlWatcher(controlFolder, () =>
                FloSyncControlSignature.ServerPublicKey(FloSyncRegistry.ReadAll(registry, null, DateTime.UtcNow), null));
        }
        catch { return null; }
    }

    /// <summary>
    /// One observation of a control file. Files outside the control folder and its
    /// delete-everywhere subfolder are ignored, so a shared folder containing its own control
    /// tree would not have its files counted as control records.
    ///
    /// <paramref name="accepted"/> says the receive-side guards let this file in; in
    /// countersigning mode a file that was not accepted is left alone.
    /// </summary>
    public void Observe(string file, byte[] bytes, string purpose, bool accepted)
    {
        var path = Path.GetFullPath(file);
        // Trimmed the same way as _controlFolder so the ordinal-ignore-case comparisons line up.
        var dir = Path.GetDirectoryName(path)?.TrimEnd('\\');
        if (dir == null) return;
        if (!string.Equals(dir, _controlFolder, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(dir, _deleteFolder, StringComparison.OrdinalIgnoreCase))
            return;

        if (_signer != null)
        {
            // A file this machine does not accept is not consumed: countersigning it would
            // launder a file the guards refused.
            if (!accepted || purpose is not ("access" or "folders")) return;
            var fileHash = FloSyncControlSignature.Sha256Hex(bytes);
            lock (_lock)
            {
                // Skips files whose bytes were already signed here. The lock is released before
                // signing, so two threads may both sign once, which CountersignIfNeeded tolerates.
                if (_lastKey.TryGetValue(path, out var already) && already == fileHash) return;
            }
            if (_signer.CountersignIfNeeded(path, bytes, purpose, purpose))
            {
                // Remembered only on success, so a failed signing is retried on the next
                // observation of the same bytes.
                lock (_lock) _lastKey[path] = fileHash;
            }
            return;
        }

        var sigText = ReadSig(FloSyncControlSignature.SigFileOf(path));
        // "-" stands for no signature, so a signature later appearing beside unchanged bytes still
        // counts as new.
        var sigHash = sigText == null ? "-" : FloSyncControlSignature.Sha256Hex(Encoding.UTF8.GetBytes(sigText));
        var key = FloSyncControlSignature.Sha256Hex(bytes) + "|" + sigHash;
        long? base_;
        lock (_lock)
        {
            // Same (file, signature) observed before: nothing new to report.
            if (_lastKey.TryGetValue(path, out var already) && already == key) return;
            // Recorded before verification, so the same pair is reported only once even if
            // verification fails.
            _lastKey[path] = key;
            // The highest counter verified so far for this path, or null when none has verified
            // yet.
            base_ = _lastSeq.TryGetValue(path, out var s) ? s : null;
        }

        string? serverKey;
        // A throwing key source counts as no key; the verdict then reports the reason instead of
        // throwing.
        try { serverKey = _serverKey(); } catch { serverKey = null; }
        var check = FloSyncControlSignature.Verify(bytes, sigText, purpose, serverKey, _pins, base_);
        if (check.Valid)
        {
            // Never lowers the stored counter, even if a verification returns a smaller value.
            lock (_lock) _lastSeq[path] = Math.Max(check.Seq, base_ ?? 0);
        }

        var name = Path.GetRelativePath(_controlFolder, path);
        if (check.Valid)
            _info($"[FloSync] control: {name} verified (seq {check.Seq})");
        else
            _warn($"[FloSync] control: {name} NOT verified: {check.Reason}");
    }

    // A missing sig file is "no record"; an oversized one is replaced by an overlong stand-in
    // so the verdict names it, without reading a whole bloated file for an advisory observation.
    private static string? ReadSig(string sigFile)
    {
        try
        {
            if (!File.Exists(sigFile)) return null;
            if (new FileInfo(sigFile).Length > 65536)
                return new string('x', 16385);
            return File.ReadAllText(sigFile);
        }
        catch { return null; }
    }
}

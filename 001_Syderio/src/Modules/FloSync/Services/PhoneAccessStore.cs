namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What a phone's page reads and saves, through the same IAccessStore a computer uses,
/// limited to the phone's own entry.
/// </summary>
public sealed class PhoneAccessStore : IAccessStore
{
    private readonly IPhoneStore _store;
    private readonly string _phoneId;

    public PhoneAccessStore(IPhoneStore store, string phoneId)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The phone id is normalized the same way as in PhoneListRead.Find, so Target and lookups
        // agree.
        _phoneId = (phoneId ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// This key must match the phone's entry in the shared access list, because only that entry is
    /// read and saved.
    /// </summary>
    public string Target => "PHONE:" + _phoneId;

    public bool CanWrite => _store.CanWrite;

    public AccessRead Read()
    {
        try
        {
            var read = _store.Read(false);
            // A cloud with no phone lists reads as a missing list, not an unreadable one.
            if (read.Status == PhoneReadStatus.NotSetUp) return AccessRead.Missing;
            var meta = new Dictionary<string, AccessMeta>(StringComparer.Ordinal);
            if (read.Access.Meta.TryGetValue(Target, out var own)) meta[Target] = own;
            // The returned list holds only this phone's roots and metadata, so the page never sees
            // other targets.
            var list = AccessList.Empty.With(Target, read.Access.List.Roots(Target), read.Folders);
            // The status is Partial unless both the phone read and the access list allow
            // adding, which is presumably what the page uses to limit saving.
            var status = read.Ok && read.Access.CanAdd ? AccessStatus.Ok : AccessStatus.Partial;
            return new AccessRead(list, status, meta, Array.Empty<string>());
        }
        catch
        {
            // Any failure while reading is reported as an unreadable list instead of being thrown.
            return AccessRead.Unreadable;
        }
    }

    public AccessSaveResult Save(
        IReadOnlyDictionary<string, IReadOnlyList<string>> changed,
        string changedBy,
        DateTime nowUtc,
        bool isOwner)
    {
        var empty = new Dictionary<string, AccessDiff>();
        if (changed is null || changed.Count == 0)
        {
            return new AccessSaveResult(true, "Nothing to save.", Read(), empty);
        }

        // A phone's page manages its own entry and nothing else: any other target is refused whole.
        if (changed.Count != 1 || !changed.ContainsKey(Target))
        {
            return new AccessSaveResult(false,
                "Only this phone's folders can be changed here.", null, empty);
        }

        // The state before the write is captured so the diff can show exactly what this save
        // changed.
        var before = Read();

        // The write goes through the phone store with the caller's owner flag, which decides what
        // it may change.
        var write = _store.SaveFolders(_phoneId, changed[Target], changedBy, isOwner);
        if (!write.Ok)
        {
            return new AccessSaveResult(false, write.Message, null, empty);
        }

        // Re-read from the cloud before showing what was saved.
        _store.Read(force: true);
        var after = Read();
        return new AccessSaveResult(true, "Saved.", after,
            FloSyncAccess.DiffSafe(before, after));
    }
}

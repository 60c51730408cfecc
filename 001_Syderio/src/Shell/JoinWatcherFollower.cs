using System;
using Syderio.Services.CompanyJoin;

namespace Syderio.Shell;

/// <summary>
/// Tracks a <see cref="JoinRequestWatcher"/> and follows it when it is replaced.
/// The handler is moved from the old instance to the new one. On dispose the handler
/// is removed, so no watcher keeps a reference to the owner.
/// </summary>
internal sealed class JoinWatcherFollower : IDisposable
{
    private readonly Action _onChanged;
    private JoinRequestWatcher? _current;
    private bool _disposed;

    public JoinWatcherFollower(Action onChanged)
    {
        _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
    }

    /// <summary>The followed watcher, or null if none is followed.</summary>
    public JoinRequestWatcher? Current => _current;

    /// <summary>
    /// Follows <paramref name="watcher"/>: detaches from the previous instance (if any)
    /// and subscribes to the new one. A no-op (returns false) after <see cref="Dispose"/>,
    /// for null, or when the same instance is passed again.
    /// </summary>
    public bool Follow(JoinRequestWatcher? watcher)
    {
        // Passing the same instance again must return early; otherwise the handler would be
        // removed and re-added, and a second Follow before any change would still leave exactly
        // one subscription only because of this check.
        if (_disposed || watcher == null || ReferenceEquals(watcher, _current))
        {
            return false;
        }

        if (_current != null)
        {
            // Unsubscribe from the old watcher before replacing it, so a replaced watcher cannot
            // keep invoking the owner's handler.
            _current.Changed -= _onChanged;
        }

        _current = watcher;
        _current.Changed += _onChanged;
        return true;
    }

    /// <summary>Idempotent: detaches from the current watcher and suppresses any further follow.</summary>
    public void Dispose()
    {
        // Set first so any later Follow is refused and cannot resubscribe after disposal.
        _disposed = true;
        if (_current != null)
        {
            _current.Changed -= _onChanged;
        }

        // Clearing the field makes a second Dispose skip the unsubscribe.
        _current = null;
    }
}

using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

// The pause item a tray shows, over the keeper and its shared file.
public sealed class FloSyncPauseControl
{
    private readonly FloSyncPauseKeeper _keeper;
    private readonly Func<string> _by;
    private readonly Func<FloSyncWaitingToSend> _waiting;
    private readonly Action _applySoon;

    internal FloSyncPauseControl(FloSyncPauseKeeper keeper, Func<string> by,
        Func<FloSyncWaitingToSend> waiting, Action applySoon)
    {
        _keeper = keeper;
        _by = by;
        _waiting = waiting;
        _applySoon = applySoon;
        // Every keeper change is forwarded as this control's own Changed, and a throwing handler
        // is swallowed the same way.
        _keeper.Changed += (_, _) =>
        {
            try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
        };
    }

    public static FloSyncPauseControl ForKeeper(FloSyncPauseKeeper keeper, Func<string> by = null,
        Func<FloSyncWaitingToSend> waiting = null, Action applySoon = null)
        => new FloSyncPauseControl(keeper, by ?? (() => Environment.MachineName),
            waiting ?? (() => FloSyncWaitingToSend.None), applySoon ?? (() => { }));

    public System.Collections.Generic.IReadOnlyList<FloSyncPauseLength> Choices => FloSyncPauseRules.Choices;

    public FloSyncPauseResult Pause(FloSyncPauseLength length)
    {
        var result = _keeper.Pause(length, SafeBy());
        // The apply step runs only after a successful keeper result, so a refused or unsaved pause
        // triggers nothing.
        if (result.Ok) _applySoon();
        return result;
    }
    public FloSyncPauseResult ResumeNow() { var r = _keeper.ResumeNow(); if (r.Ok) _applySoon(); return r; }

    public FloSyncPause Current => _keeper.Current;
    public FloSyncPauseAbility CanPause => _keeper.Ability;

    // Nothing waits while there is no pause; a provider that fails reads as nothing waiting.
    public FloSyncWaitingToSend WaitingToSend
    {
        get
        {
            // The waiting provider is only asked while a pause is in force.
            try { return _keeper.Current is null ? FloSyncWaitingToSend.None : _waiting(); }
            catch { return FloSyncWaitingToSend.None; }
        }
    }

    public event EventHandler Changed;

    // The name to record, asked at the moment of the click; the machine name if that fails.
    string SafeBy() { try { return _by(); } catch { return Environment.MachineName; } }
}

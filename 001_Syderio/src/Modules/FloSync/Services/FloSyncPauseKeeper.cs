using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

// One keeper step, decided and handed back.
public sealed record FloSyncPauseStepResult(
    FloSyncPause Pause, DateTime? EngineUntilUtc, bool EngineCannotHold, bool Resumed, string Problem);

// Keeps this machine's pause: writes the shared pause file and tracks what the engine confirms.
public sealed class FloSyncPauseKeeper
{
    /// <summary>
    /// Not used by the members shown here; it reads as a limit on consecutive failed set calls,
    /// which Pause resets to zero.
    /// </summary>
    public const int SetFailuresBeforeGivingUp = 3;

    private readonly string _path;
    private readonly Func<DateTime> _clock;
    private readonly Func<string> _localRefusal;
    private FloSyncPause _last;
    private bool _wasActive;
    private volatile bool _engineCannotHold;
    private DateTime? _engineUntil;
    private long _version;
    private bool _engineChecked;
    private bool _needsCatchUp;
    private bool _holdOver;
    private long _holdOverEpoch;
    private int _setFailures;
    private readonly object _gate = new();

    public FloSyncPauseKeeper(string path, Func<string> localRefusal = null, Func<DateTime> clock = null)
    {
        _path = path;
        _clock = clock ?? (() => DateTime.UtcNow);
        _localRefusal = localRefusal ?? (() => null);
        var present = false;
        // An unreadable or inaccessible path counts as absent rather than failing construction.
        try { present = path is not null && System.IO.File.Exists(path); } catch { }
        _last = path is null ? null : FloSyncPauseRules.Effective(FloSyncPauseStore.Read(path), _clock());
        // A file that exists but holds no live pause (expired or malformed) still has to be caught
        // up with before pausing is offered again.
        _needsCatchUp = present && _last is null;
        // With no file at all there is nothing pending, so the state starts as already released.
        _holdOver = !present;
    }

    public event EventHandler Changed;
    public string Path => _path;

    public FloSyncPause Current { get { lock (_gate) return FloSyncPauseRules.Effective(_last, _clock()); } }

    // The pause the file holds, but only while the engine confirms a hold that has not yet run out.
    public FloSyncPause Confirmed
    {
        get
        {
            lock (_gate)
            {
                var now = _clock();
                // Both the file's pause and an unexpired engine hold are needed; either alone
                // yields null.
                return FloSyncPauseRules.Effective(_last, now) is { } c && _engineUntil is { } u && u > now ? c : null;
            }
        }
    }

    // True once the engine has said it cannot hold at all.
    public bool EngineCannotHold => _engineCannotHold;

    // The engine's own held-until, or null once it has passed.
    public DateTime? EngineUntilUtc
    {
        get { lock (_gate) { var n = _engineUntil; return n is { } v && v > _clock() ? new DateTime?(v) : null; } }
    }

    // True until this keeper has caught up with the shared file's verdict.
    public bool NeedsCatchUp { get { lock (_gate) return _needsCatchUp; } }

    // The epoch at which the last own pause was released, or null while a pause is in force or no release
    // has been seen.
    public long? LetGoEpoch
    {
        get
        {
            // Without a path there is never a pause, so the release epoch reads as zero rather
            // than unknown.
            if (_path is null) return 0L;
            lock (_gate)
                return FloSyncPauseRules.Effective(_last, _clock()) is null && _holdOver ? _holdOverEpoch : null;
        }
    }

    // Whether the shell can pause now, and if not, why not.
    public FloSyncPauseAbility Ability
    {
        get
        {
            string refusal = null;
            // A throwing refusal provider is treated as no refusal, so it cannot block or crash
            // the shell.
            try { refusal = _localRefusal(); } catch { }
            string reason;
            if (_path is null)
                reason = "Pausing is not available here.";
            else if (refusal is not null)
                reason = refusal;
            else if (_engineCannotHold)
                reason = "Update needed: this computer's FloSync engine cannot pause yet.";
            else
            {
                lock (_gate)
                {
                    // Until the engine has answered once, pausing stays refused even when every
                    // other check passes.
                    if (!_engineChecked)
                        reason = "Checking whether this computer can pause. Try again in a moment.";
                    else if (_needsCatchUp && FloSyncPauseRules.Effective(_last, _clock()) is null)
                        reason = "Pause is available again once this computer has caught up.";
                    else
                        reason = null;
                }
            }
            return reason is not null ? new FloSyncPauseAbility(false, reason) : FloSyncPauseAbility.Yes;
        }
    }

    // Puts a pause up. The choice is checked FIRST: a length nobody asked for never reaches the file.
    public FloSyncPauseResult Pause(FloSyncPauseLength length, string by)
    {
        if (!FloSyncPauseRules.IsChoice(length)) return FloSyncPauseResult.No("Pick 1 hour, 3 hours, 6 hours, 1 day or 2 days.");
        // Ability is read outside the lock because it calls the refusal provider and then takes
        // the lock itself.
        var ability = Ability;
        if (!ability.CanPause) return FloSyncPauseResult.No(ability.Reason ?? "Pausing is not available here.");
        lock (_gate)
        {
            var at = _clock();
            var held = FloSyncPauseRules.Effective(_last, at);
            // A fresh pause starts now; a live one is changed by the rules.
            var p = held is null
                ? FloSyncPauseRules.New(length, at, by)
                : FloSyncPauseRules.Change(held, length, at, by);
            // The file is written before any field changes, so a failed save leaves the keeper
            // exactly as it was.
            if (!FloSyncPauseStore.Write(_path, p, out var writeError))
                return FloSyncPauseResult.No("The pause could not be saved: " + writeError);
            _last = p;
            // The version bump marks the state as changed for anything comparing versions across
            // steps.
            _version++;
            _holdOver = false;
            _setFailures = 0;
        }
        // Raised outside the lock so handlers can read the keeper's properties without
        // deadlocking.
        RaiseChanged();
        return FloSyncPauseResult.Done;
    }

    public FloSyncPauseResult ResumeNow()
    {
        // Without a path there is nothing to end, so resuming always succeeds.
        if (_path is null) return FloSyncPauseResult.Done;
        bool hadPause;
        lock (_gate)
        {
            if (!FloSyncPauseStore.Clear(_path, out var writeError))
                return FloSyncPauseResult.No("The pause could not be ended: " + writeError);
            hadPause = _last is not null;
            _last = null;
            _version++;
            // Only a pause that actually ended creates catch-up debt; resuming when none was held
            // changes nothing.
            if (hadPause) _needsCatchUp = true;
        }
        if (hadPause) RaiseChanged();
        return FloSyncPauseResult.Done;
    }

    // Clears the catch-up debt once, when no pause is in force.
    public void MarkCaughtUp()
    {
        bool changed;
        lock (_gate)
        {
            // Debt clears only when no pause is in force, so a pause that is still live keeps it.
            changed = _needsCatchUp && FloSyncPauseRules.Effective(_last, _clock()) is null;
            if (changed) _needsCatchUp = false;
        }
        if (changed) RaiseChanged();
    }

    // One step: the shared file's pause is put to the engine, and what the engine then holds is kept.
    public async Task<FloSyncPauseStepResult> StepAsync(IFloSyncHoldEngine engine, CancellationToken ct)
    {
        if (_path is null) return StaleResult();
        FloSyncPause wanted;
        long version;
        lock (_gate)
        {
            // The file is read again each step, so a pause put up or ended elsewhere on this
            // machine is carried to the engine too.
            _last = FloSyncPauseRules.Effective(FloSyncPauseStore.Read(_path), _clock());
            wanted = _last;
            version = _version;
        }
        FloSyncEngineHold hold;
        var step = FloSyncEngineStep.Nothing;
        try
        {
            hold = await engine.GetHoldAsync(ct).ConfigureAwait(false);
            step = FloSyncPauseRules.EngineStep(wanted, hold);
            if (step == FloSyncEngineStep.Set) hold = await engine.SetHoldAsync(wanted.UntilUtc, ct).ConfigureAwait(false);
            else if (step == FloSyncEngineStep.End) hold = await engine.EndHoldAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            int failures;
            lock (_gate) failures = step == FloSyncEngineStep.Set ? ++_setFailures : _setFailures;
            var problem = failures >= SetFailuresBeforeGivingUp
                ? "the engine did not take the pause after " + failures + " tries: " + ex.Message
                : "the engine's pause could not be checked: " + ex.Message;
            return StaleResult() with { Problem = problem };
        }
        bool resumed, changed;
        lock (_gate)
        {
            // A pause put up or ended while the engine was asked is carried over at the next step.
            if (version != _version) return StaleResult();
            DateTime? until = hold.Active ? hold.UntilUtc : null;
            changed = !_engineChecked || _engineCannotHold != !hold.Supported || _engineUntil != until;
            _engineChecked = true;
            _engineCannotHold = !hold.Supported;
            _engineUntil = until;
            if (step == FloSyncEngineStep.Set) _setFailures = 0;
            var active = wanted is not null && hold.Active;
            resumed = _wasActive && !active;
            _wasActive = active;
            // The engine lets go of the last own pause: a new round starts, and the catch-up is
            // owed from here.
            if (wanted is null && !hold.Active && !_holdOver)
            {
                _holdOver = true;
                _holdOverEpoch++;
                changed = true;
            }
        }
        if (changed || resumed) RaiseChanged();
        return new FloSyncPauseStepResult(wanted, EngineUntilUtc, _engineCannotHold, resumed, null);
    }

    private FloSyncPauseStepResult StaleResult() =>
        new FloSyncPauseStepResult(Current, EngineUntilUtc, _engineCannotHold, false, null);

    private void RaiseChanged()
    {
        // A failing subscriber must not undo the pause or resume that triggered the event.
        try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
    }
}

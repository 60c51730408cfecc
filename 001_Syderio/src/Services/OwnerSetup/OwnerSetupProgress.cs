namespace Syderio.Services.OwnerSetup;

using Syderio.Services.CompanyJoin;

/// <summary>
/// Remembers where a first-time setup has got to, so it can be carried on
/// later rather than done in one sitting. Keyed by company, so switching
/// companies never shows one company's answers against another.
///
/// All on this computer only, like the other companies-I-know settings. The
/// rows it writes are shared data, but the record of which step was passed
/// over is not, and it must not follow the account to a phone.
/// </summary>
public sealed class OwnerSetupProgress
{
    private readonly IJoinLocalStore _store;
    private readonly Guid _tenant;

    public OwnerSetupProgress(IJoinLocalStore store, Guid tenant)
    {
        _store = store;
        _tenant = tenant;
    }

    /// <summary>Local store key. Names the app, tenant and step only, never email, tokens or a drive path.</summary>
    public static string Key(Guid tenant, OwnerSetupStep step)
        => "FirstSetup." + tenant.ToString("N") + "." + step;

    /// <summary>
    /// Records that the time steps were offered, so the offer is made once
    /// and never again.
    /// </summary>
    public static string OfferedKey(Guid tenant) => "FirstSetup." + tenant.ToString("N") + ".TimeStepsOffered";

    /// <summary>
    /// The "carry on later" answer. Remembered so coming back does not ask
    /// again, and so a later open will not pop the window itself.
    /// </summary>
    public static string LaterKey(Guid tenant) => "FirstSetup." + tenant.ToString("N") + ".Later";

    public StepState StateOf(OwnerSetupStep step)
    {
        string? value = _store.Get(Key(_tenant, step));
        // Anything other than "done" or "skipped", including a missing key or an empty value,
        // reads as Open, so clearing a key resets the step.
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            "done" => StepState.Done,
            "skipped" => StepState.Skipped,
            _ => StepState.Open
        };
    }

    public void Mark(OwnerSetupStep step, StepState state)
    {
        // Open is stored as an empty string, which StateOf reads back as Open.
        _store.Set(Key(_tenant, step),
            state switch { StepState.Done => "done", StepState.Skipped => "skipped", _ => "" });
    }

    public bool Later
    {
        // Only the exact value "1" counts as true. Any other stored value reads as false.
        get => _store.Get(LaterKey(_tenant)) == "1";
        set => _store.Set(LaterKey(_tenant), value ? "1" : "");
    }

    public bool TimeStepsOffered
    {
        get => _store.Get(OfferedKey(_tenant)) == "1";
        set => _store.Set(OfferedKey(_tenant), value ? "1" : "");
    }
}

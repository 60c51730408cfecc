namespace Syderio.Services.CompanyJoin;

/// <summary>
/// What the manager watch should do after one poll, given the pending
/// join requests it can see and what it has already announced. Pure
/// data in, pure data out, so the whole watch step is testable without
/// Supabase, a timer or a banner.
/// </summary>
/// <param name="PendingCount">
/// How many requests are still pending. The banner treats this as the
/// live count (it shows the amount, so it has to fall when a request is
/// resolved somewhere else).
/// </param>
/// <param name="NewlyAnnounced">
/// Pending requests that were not announced before: the speaker talks
/// about exactly these, once, so the engine never repeats itself when
/// the list stays unchanged between polls.
/// </param>
/// <param name="KeepAnnounced">
/// The ids that are still pending: the caller replaces its set of
/// announced ids with exactly this, which also forgets requests that
/// have since been resolved so that a new one reusing that identity is
/// announced again.
/// </param>
public sealed record JoinWatchDecision(
    int PendingCount,
    IReadOnlyList<Guid> NewlyAnnounced,
    IReadOnlySet<Guid> KeepAnnounced);


/*
 * Holds the settings for a removal run, defaulting machine and user to the current environment,
 * and pairs a request with its answer.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed class ResilioRemoveContext
{
    public string MyDeviceId { get; init; } = "";

    public string Machine { get; init; } = Environment.MachineName;
    public string UserName { get; init; } = Environment.UserName;

    public string Root { get; init; } = "Q:";

    public bool IsServer { get; init; }

    /// <summary>
    /// No default, so it stays null unless set when the object is created.
    /// </summary>
    public IReadOnlyList<FloSyncFolder> Folders { get; init; }

    public IReadOnlyCollection<string> SyncthingPaths { get; init; } = [];

    public Func<string, string> StubProblem { get; init; } = _ => "it is not known whether another computer has the share";
}

public sealed record ResilioRemoveOutcome(ResilioRemoveRequest Request, ResilioRemoveAnswer Answer);

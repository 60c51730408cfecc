namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Everything the window must answer before Start, in one place: which computers and clouds get
/// the folder, where its files come from, whether it holds code, whether build output travels
/// between computers, and whether the large files found by a scan stop syncing.
/// </summary>
public sealed class TakeoverWhoQuestion
{
    public const string BuildOutputQuestion =
        "Keep build output (bin, obj, node_modules...) on each computer instead of sending it between computers?";
    public const string StillLookingText = "Still looking for code projects in the folder...";

    /// <summary>the folder's name</summary>
    public required string Name { get; init; }

    /// <summary>which computers and clouds get the folder</summary>
    public required WhoGetsChoice Who { get; init; }

    public bool IsSensitive => WhoGetsText.IsSensitive(Name);

    public Func<Task<string?>>? CheckNames { get; init; }

    public string? ThisPcWhy { get; init; }

    /// <summary>the server's device id and name</summary>
    public string? ServerId { get; init; }

    public string? ServerName { get; init; }

    /// <summary>
    /// Only a server id makes the server a possible source; ServerName is not needed.
    /// </summary>
    public bool ServerCanBeSource => !string.IsNullOrEmpty(ServerId);

    /// <summary>Where the folder's files come from: this PC, or the server.</summary>
    public bool FilesFromServer { get; set; }

    /// <summary>flips the source, refusing the route that does not exist (no server, or this PC cannot be the source)</summary>
    public bool SetFilesFromServer(bool fromServer)
    {
        if (fromServer && !ServerCanBeSource)
        {
            return false;
        }
        if (!fromServer && !ThisPcCanBeSource)
        {
            return false;
        }
        // The setter still lets FilesFromServer be assigned directly, without these checks.
        FilesFromServer = fromServer;
        return true;
    }

    /// <summary>the device the files come from, or null when this PC is the source</summary>
    public string? SourceDeviceId => FilesFromServer ? ServerId : null;

    /// <summary>
    /// Searches the folder for code. null when no search runs: then nobody is asked about code.
    /// </summary>
    public Func<Task<bool>>? CheckCode { get; init; }

    /// <summary>null while the check is running; the Start button waits then</summary>
    public bool? HasCode { get; set; }

    /// <summary>
    /// Keep build output on each computer (true) or send it between computers (false). Only asked
    /// when the folder holds code; null means not answered yet.
    /// </summary>
    public bool? KeepBuildOutputLocal { get; set; }

    /// <summary>
    /// null means no plan: no question is shown and no extra step runs.
    /// </summary>
    public TakeoverPlan? Plan { get; init; }

    /// <summary>shown only while something suspicious was found</summary>
    public string? PlanLine { get; init; }

    /// <summary>names the folders that could not be inspected; shown only then</summary>
    public string? PlanProblem { get; init; }

    /// <summary>whether the plan is handed on to the settings</summary>
    public bool AcceptPlan { get; set; }

    /// <summary>
    /// Confirmation for the large-files case, applied after Start.
    /// </summary>
    public bool ConfirmLargeSkip { get; set; }

    public const string ConfirmLargeSkipText =
        "Yes, stop syncing those files (they stay on each computer, nothing is deleted)";

    /// <summary>
    /// Why Start cannot build the settings yet, or null: the code search is still running, or the
    /// folder holds code and the build output question is not answered.
    /// </summary>
    public string? StartRefusal()
    {
        // Start waits only while a search is running. When CheckCode is null, HasCode stays null
        // and nothing blocks.
        if (CheckCode is not null && HasCode is null)
        {
            return StillLookingText;
        }
        if (HasCode == true && KeepBuildOutputLocal is null)
        {
            return "Answer the question about build output first.";
        }
        return null;
    }

    /// <summary>the move settings this window hands to the registry build</summary>
    public TakeoverMoveSettings Settings() => new()
    {
        HasCode = HasCode == true,
        KeepBuildOutputLocal = HasCode == true ? KeepBuildOutputLocal : null,
        Plan = AcceptPlan ? Plan : null,
        ConfirmLargeSkip = ConfirmLargeSkip,
    };

    /// <summary>
    /// The short state shown next to a target's row; null for a cloud.
    /// </summary>
    public string? HintOf(BringInTarget t)
    {
        if (t.Kind == AccessTargetKind.Server)
        {
            // The server row reads "source" only when it is the configured ServerId. Any other
            // server row reads as fixed.
            return FilesFromServer && string.Equals(t.Id, ServerId, StringComparison.Ordinal)
                ? WhoGetsText.ServerSource
                : WhoGetsText.ServerFixed;
        }
        if (t.Kind == AccessTargetKind.Cloud)
        {
            return null;
        }
        if (t.IsThisPc)
        {
            return FilesFromServer ? WhoGetsText.ThisPcJoins : WhoGetsText.SourceFixed;
        }
        // a computer that has not reported its shares
        if (!ResilioState.TryGetValue(t.Id, out var has))
        {
            // These literals match the ResilioUnknown, ResilioHas and ResilioHasNot texts and must
            // stay in step with them.
            return "did not say (older Syderio)";
        }
        return has ? "has it in Resilio now" : "not in Resilio";
    }

    /// <summary>
    /// What ticking came from: computers the other computers say they already have in Resilio
    /// now, and the ones that have not said (an older Syderio never writes the list)
    /// </summary>
    public string PreTickLine()
    {
        // the other computers, without this PC
        var others = Who.Targets
            .Where(t => t.Kind == AccessTargetKind.Pc && !t.IsThisPc)
            .ToList();
        // A computer reported as false counts in neither list. It is known and simply does not
        // hold the folder.
        var holding = others.Where(t => ResilioState.TryGetValue(t.Id, out var has) && has).Select(t => t.Name).ToList();
        var unknown = others.Where(t => !ResilioState.ContainsKey(t.Id)).Select(t => t.Name).ToList();
        // The wording assumes this PC is ticked, which holds only when the files come from it or
        // it was pre-ticked.
        var line = holding.Count == 0
            ? "No other computer said it has “" + Name + "” in Resilio now, so only this PC is ticked."
            : "Ticked: the " + (holding.Count == 1 ? "computer that has" : holding.Count + " computers that have")
              + " “" + Name + "” in Resilio now (" + string.Join(", ", holding) + ").";
        if (unknown.Count > 0)
        {
            line += " Not known for " + WhoGetsText.JoinWords(unknown)
                                      + " (older Syderio): tick them yourself if they should have it.";
        }
        return line;
    }

    /// <summary>
    /// Per computer id: true = Resilio on that computer has the folder now, false = it does not,
    /// absent = that computer has no roster (an older Syderio: "did not say")
    /// </summary>
    public IReadOnlyDictionary<string, bool> ResilioState { get; init; } = new Dictionary<string, bool>();

    /// <summary>
    /// Whether this PC can be the source of the files.
    /// </summary>
    public bool ThisPcCanBeSource { get; init; } = true;
}

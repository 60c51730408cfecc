/*
 * Holds the record for each place a bring-in can send a folder and the fixed wording of the
 * bring-in window. That wording covers the help for the server-copy choice, the choice between
 * moving and linking, a heading for each step, and short messages for states that stop the window
 * from going on.
 */
namespace Syderio.Modules.FloSync.Services;

/// <summary>One place a bringing-in can send the folder to.</summary>
public sealed record BringInTarget(
    /// <summary>The device's Syncthing id.</summary>
    string Id,
    /// <summary>The name the device shows for itself.</summary>
    string Name,
    AccessTargetKind Kind,
    bool KeepsEverything = false,
    bool IsThisPc = false);

/// <summary>
/// The short wording the bring-in window works with.
/// </summary>

public static class BringInText
{
    /// <summary>Steps a new bring-in normally works through.</summary>
    public const int StepCount = 5;

    /// <summary>The choice a bring-in offers before it starts.</summary>
    public const string WhoHelp = "Tick the computers and the clouds that should get this folder. The server always gets it. "
        + "Nothing moves and nothing is shared before you press Start.";

    /// <summary>
    /// These titles and help texts word the server-copy choice, and the full copy is called the
    /// normal one.
    /// </summary>
    public const string ServerFullTitle = "Full files on the server";
    public const string ServerFullHelp = "The server keeps a complete copy of every file. This is the normal choice.";
    public const string ServerPlaceholdersTitle = "Placeholders only on the server (for archives)";

    /// <summary>
    /// The text spells out the loss case: with no server copy, a file survives only while some PC
    /// keeps it or its cloud copy still exists.
    /// </summary>
    public const string ServerPlaceholdersWarning = "Warning: the files then live only in the cloud and on the PCs that keep them. "
        + "The server holds no copy, so if no PC keeps a file and the cloud copy is lost, the file is lost.";

    public const string MoveTitle = "Move into Q:";
    /// <summary>
    /// The backslash is escaped, so the text shows Q:\&lt;name&gt;, and &lt;name&gt; stays literal
    /// text here.
    /// </summary>
    public const string MoveHelp = "The folder is moved into Q:\\<name>. It is no longer in its old place.";
    public const string LinkTitle = "Advanced: link it where it is";

    public const string LinkHelp = "The folder stays where it is on this PC and appears on Q:\\<name> on every other PC. "
        + "Only choose this if the folder must stay in its place.";

    /// <summary>
    /// Maps each step to its heading by a switch expression; any step not listed falls to the
    /// discard arm and reads Done.
    /// </summary>
    public static string StepTitle(BringInStep s) => s switch
    {
        BringInStep.Pick => "Choose the folder",
        BringInStep.Name => "Name it",
        BringInStep.Where => "Where should it live?",
        BringInStep.ServerCopy => "Copy on the server",
        BringInStep.Who => "Who gets this folder?",
        BringInStep.Summary => "Check and start",
        BringInStep.Working => "Bringing the folder in",
        _ => "Done",
    };

    /// <summary>
    /// These are fixed messages with no values filled in.
    /// </summary>
    public const string AlreadyOnQText = "This folder is already on Q:, so it stays where it is.";
    public const string StillChecking = "Still checking the folder. One moment.";
    public const string NotReadyText = "FloSync is still starting on this PC. Try again in a minute.";
    public const string NoTargetText = "Tick at least one place that gets this folder.";
}

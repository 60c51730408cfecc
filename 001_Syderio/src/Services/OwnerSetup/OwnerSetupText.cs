/*
 * Holds the fixed wording that the first-time setup screens show, plus small builders that turn
 * counts, drive letters, scan levels and import results into sentences. Most members are constants
 * that screens read directly. ReportLines filters an ImportReport to one kind, counts its items by
 * status, and returns the summary lines in a set order. Join then turns a list of lines into a
 * single text with real line breaks between them.
 */
namespace Syderio.Services.OwnerSetup;

using System.Text;

/// <summary>
/// The words every first-time setup screen uses. One place, so a screen
/// never invents its own way of saying Back or Later.
///
/// Nothing here names a password or a secret. Paths are ordinary folder
/// paths, which are already shown in several places in the app.
/// </summary>
public static class OwnerSetupText
{
    public const string Back = "Back";
    public const string Next = "Next";
    public const string CarryOnLater = "Carry on later";
    public const string Finish = "Finish";
    public const string StepNotYet = "Please finish this step first, or choose Carry on later.";

    // The company screen.
    public const string CompanyTitle = "Your company";
    public const string ChangeLink = "Change";
    public const string LogoLabel = "Company logo (optional)";
    public const string ChooseLogo = "Choose logo";
    public const string RemoveLogo = "Remove logo";
    public const string LogoSavedHere = "The logo is kept on this computer for now. It could not be saved to your company yet, so run the setup again later.";

    // The drive step.
    public const string DriveLabel = "Your company drive";
    public const string DriveNone = "There is no company drive on this computer yet.";
    public const string CreateDrive = "Create the drive";
    public const string DriveRestartNeeded = "The drive is made. SydeRio has to start again once to use it. The setup carries on after that.";
    public const string RestartNow = "Restart now";
    public const string DriveNeedsAdmin = "Windows needs an administrator to make the drive. Please try again and allow it.";
    public const string DriveDeclined = "The drive was not made.";
    public const string DriveFailed = "The drive could not be made.";

    // The project scan.
    public const string ProjectsTitle = "Where are your projects?";
    public const string ProjectsHint = "Choose the folder that holds your projects. SydeRio reads folder names only and opens no files.";
    public const string ChooseFolder = "Choose folder";
    public const string Scanning = "Looking at the folders...";
    public const string NoFoldersFound = "No folders were found there. Choose another folder, or type the project names yourself.";
    public const string LevelsLabel = "Which level is a project? Click a level.";
    public const string TickAll = "Tick all";
    public const string UntickAll = "Untick all";
    public const string TypeMyself = "I will type the names myself";
    public const string TypedLabel = "One project name per line.";
    public const string AddProjects = "Add the ticked projects";
    public const string SkipProjects = "Skip for now";
    public const string ScanStopped = "The folder is very big, so only the top levels were looked at. Choose a folder deeper down if a project is missing.";
    public const string NothingTicked = "Nothing is ticked, so nothing was added.";

    // The bookings step.
    public const string BookingsTitle = "Non-billable bookings";
    public const string BookingsHint = "These are the things your staff book time to that are not client work, such as Admin or Leave. Tick the ones you want. The locked ones are used by SydeRio itself.";
    public const string AddYourOwn = "Add your own";
    public const string AddButton = "Add";
    public const string LinkFolder = "Link a folder";
    public const string RemoveLink = "Remove link";
    public const string AddBookings = "Add the bookings";
    public const string BookingAlreadyListed = "That name is already in the list.";
    public const string LinkOutsideDrive = "This folder is not on the company drive, so only this computer can use the link.";

    // The last step.
    public const string DoneTitle = "You are set up";
    public const string DoneFloDrive = "Open FloDrive in the left menu to see your files.";
    public const string DoneSydeRio = "Your projects and bookings are ready in Time and in Tasks.";
    public const string BringThisFolder = "Bring this folder into the drive now";
    public const string BringAFolder = "Bring a folder into the drive now";
    public const string BringNotesWhereToFind = "To move a folder into the drive, open FloDrive in the left menu and choose Add folder.";
    public const string ReservedRowFailed = "One internal row could not be saved. Run the setup again later to finish it.";

    // Errors.
    public const string TryAgain = "Try again";
    public const string CarryOnAnyway = "Carry on anyway";
    public const string NoDataFolder = "The company folder is not ready on this computer yet. Finish the drive step first.";
    public const string WrongCompany = "The signed-in company changed, so nothing was saved. Please sign in again.";

    /// <summary>
    /// The company name is added exactly as given, with no trimming and no check for an empty name.
    /// </summary>
    public static string WindowTitle(string company) => "Set up " + company;

    /// <summary>
    /// When a letter is given, it is followed by a colon, so 'S' gives "The company drive S: is
    /// ready." A null letter leaves the letter out of the sentence.
    /// </summary>
    public static string DriveReady(char? letter)
        => letter is { } l ? "The company drive " + l + ": is ready." : "The company drive is ready.";

    /// <summary>
    /// This is an expression-bodied property rather than a constant, so it builds and returns the
    /// same text on every read.
    /// </summary>
    public static string DriveLetterLabel => "Drive letter";

    public static string Level(LevelSummary level)
    {
        // Only a count of exactly 1 is singular. A count of 0 reads as "0 folders".
        string names = level.Count == 1 ? "folder" : "folders";
        // With no examples, the clause is left out entirely. For example, level 2 with a count of
        // 3 and examples A and B gives "Level 2, 3 folders, for example A, B".
        string examples = level.Examples.Count == 0
            ? ""
            : ", for example " + string.Join(", ", level.Examples);
        return "Level " + level.Level + ", " + level.Count + " " + names + examples;
    }

    /// <summary>
    /// For example, 3 ticked out of 10 gives "3 of 10 ticked".
    /// </summary>
    public static string TickedCounter(int ticked, int total) => ticked + " of " + total + " ticked";

    /// <summary>
    /// Only 1 is singular, so 0 reads "Added 0 projects." and 2 reads "Added 2 bookings."
    /// </summary>
    public static string AddedProjects(int n) => "Added " + n + (n == 1 ? " project." : " projects.");
    public static string AddedBookings(int n) => "Added " + n + (n == 1 ? " booking." : " bookings.");
    /// <summary>
    /// For example, 1 gives "1 was already there." and 3 gives "3 were already there."
    /// </summary>
    public static string AlreadyThere(int n) => n == 1 ? "1 was already there." : n + " were already there.";
    public static string CouldNotAdd(int n) => n == 1 ? "1 could not be added." : n + " could not be added.";

    /// <summary>
    /// Plain words for one kind's results.
    /// </summary>
    public static IReadOnlyList<string> ReportLines(ImportReport report, ImportKind kind)
    {
        List<string> lines = new();
        // The report is filtered to this kind first, so none of the counts or notes below include
        // items from the other kind.
        List<ImportItemResult> mine =
            report.Items.Where(i => i.Kind == kind).ToList();

        // Each item falls into at most one of these three tallies by its status. An item with any
        // other status is counted in none of them.
        int created = mine.Count(i => i.Status == ImportStatus.Created);
        int already = mine.Count(i => i.Status == ImportStatus.AlreadyThere);
        List<ImportItemResult> failed = mine.Where(i => i.Status == ImportStatus.Failed).ToList();

        // Project results are worded as projects. Every other kind is worded as bookings.
        lines.Add(kind == ImportKind.Project ? AddedProjects(created) : AddedBookings(created));
        // The added line is written even when nothing was created. The lines for items already
        // there and for failures appear only when their count is above zero.
        if (already > 0)
        {
            lines.Add(AlreadyThere(already));
        }
        if (failed.Count > 0)
        {
            lines.Add(CouldNotAdd(failed.Count));
        }
        // Each failure gets its own line after the total, as "name. detail". A failure with a null
        // detail reads "Not done."
        foreach (ImportItemResult f in failed)
        {
            lines.Add(f.Name + ". " + (f.Detail ?? "Not done."));
        }
        // Anything that added but came with a note, such as a link that
        // will not work anywhere else.
        foreach (ImportItemResult note in mine.Where(i => i.Status != ImportStatus.Failed && !string.IsNullOrEmpty(i.Detail)))
        {
            // These are items that did not fail but carry a detail, such as a created booking
            // whose link works only on this computer.
            lines.Add(note.Name + ". " + note.Detail);
        }
        // This message goes only into the booking report, so a project report never shows it even
        // when the report's reserved row flag is false.
        if (!report.ReservedRowOk && kind == ImportKind.Booking)
        {
            lines.Add(ReservedRowFailed);
        }

        // The order is always: added, already there, the failure count, each failure, each note,
        // and then the reserved row message.
        return lines;
    }

    /// <summary>Lines joined with real line breaks, never the literal two-character \n.</summary>
    public static string Join(IEnumerable<string> lines)
    {
        StringBuilder sb = new();
        foreach (string line in lines)
        {
            // A break goes before every line except the first, so the text never ends in a break.
            // An empty first line leaves the builder empty, so the line after it gets no break
            // before it.
            if (sb.Length > 0)
            {
                // AppendLine writes Environment.NewLine, which on Windows is a carriage return
                // followed by a line feed.
                sb.AppendLine();
            }
            sb.Append(line);
        }
        return sb.ToString();
    }
}

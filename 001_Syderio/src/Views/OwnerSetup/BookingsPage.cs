using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Services.OwnerSetup;

namespace Syderio.Views.OwnerSetup;

// The bookings page: the reference list, where the locked rows cannot be unticked and every
// row can be given a folder link, plus the freeform add at the bottom.
internal sealed class BookingsPage : IOwnerSetupPage
{
    private readonly OwnerSetupContext _ctx;
    private readonly OwnerSetupSummary _summary;
    // The secondary button appears only after an import with problems; its result then
    // depends on that import.
    private string _secondaryLabel;
    private bool _importedWithProblems;

    readonly StackPanel _root = new();
    readonly StackPanel _listHost = new();
    readonly TextBox _ownBox = UiKit.MakeBox();
    readonly TextBlock _addMessage = UiKit.Message();
    readonly TextBlock _stateMessage = UiKit.Message();
    readonly TextBlock _resultMessage = UiKit.Message(UiKit.Body);
    string _nextLabel = "Add the bookings";
    StepState _result = StepState.Done;

    // The page's list of what would be filed; tests read it.
    internal BookingsStepModel Model { get; }

    public BookingsPage(OwnerSetupContext ctx, OwnerSetupSummary summary)
    {
        _ctx = ctx;
        _summary = summary;
        Model = new BookingsStepModel();
        _root.Children.Add(UiKit.Title("Non-billable bookings"));
        _root.Children.Add(UiKit.Hint("These are the things your staff book time to that are not client work, such as Admin or Leave. Tick the ones you want. The locked ones are used by SydeRio itself."));
        _root.Children.Add(_listHost);
        _root.Children.Add(UiKit.Label("Add your own", 11, UiKit.Muted, bold: true, margin: new Thickness(0, 12, 0, 4)));
        var own = new DockPanel { LastChildFill = true };
        var addButton = UiKit.MakeButton("Add", (_, _) => AddOwn());
        addButton.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(addButton, Dock.Right);
        own.Children.Add(addButton);
        own.Children.Add(_ownBox);
        _root.Children.Add(own);
        _root.Children.Add(_addMessage);
        _root.Children.Add(_stateMessage);
        _root.Children.Add(_resultMessage);
        BuildList();
        RefreshState();
    }

    // The result-line text; tests read it.
    internal string ResultMessage => _resultMessage.Visibility == Visibility.Visible ? _resultMessage.Text : "";
    internal string AddMessage => _addMessage.Visibility == Visibility.Visible ? _addMessage.Text : "";
    internal string StateMessage => _stateMessage.Visibility == Visibility.Visible ? _stateMessage.Text : "";

    // Link a folder to a ticked row by its name; for headless tests.
    internal void LinkFolderFor(string bookingName)
    {
        var row = Model.Rows.First(r => string.Equals(r.Name, bookingName, StringComparison.OrdinalIgnoreCase));
        LinkFolder(row);
        BuildList();
    }

    public OwnerSetupStep Step => OwnerSetupStep.Bookings;
    public UIElement View => _root;
    public string NextLabel => _nextLabel;
    // None at first; after an import with problems it reads "Carry on anyway".
    public string SecondaryLabel => _secondaryLabel;
    public StepState ResultState => _result;

    // Next waits until the company folder is ready on this computer.
    public bool NextEnabled => _ctx.DataFolderReady();

    public event Action Changed;

    private void RefreshState()
    {
        UiKit.Show(_stateMessage, _ctx.DataFolderReady()
            ? ""
            : "The company folder is not ready on this computer yet. Finish the drive step first.");
        Changed?.Invoke();
    }

    // Rebuild the rows from the library: the checkbox fills the line, and on the right sit the
    // linked folder (shortened when long) and one button that links a folder or removes the link.
    private void BuildList()
    {
        _listHost.Children.Clear();
        foreach (var row in Model.Rows)
        {
            // Each row's handlers close over this copy, so a click acts on the row it was built
            // for even after the list is rebuilt.
            var captured = row;
            var line = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 2, 0, 2) };

            var folder = new StackPanel { Orientation = Orientation.Horizontal };
            var path = UiKit.Label(captured.FolderLink ?? "", 11, UiKit.Muted);
            path.VerticalAlignment = VerticalAlignment.Center;
            path.Margin = new Thickness(8, 0, 8, 0);
            path.MaxWidth = 220;
            path.TextTrimming = TextTrimming.CharacterEllipsis;
            // The handler is attached below rather than here so it can read captured.FolderLink at
            // click time and pick unlink or link then.
            var linkButton = UiKit.MakeButton(captured.FolderLink == null ? "Link a folder" : "Remove link", (_, _) => { });
            linkButton.Click += (_, _) =>
            {
                if (captured.FolderLink != null)
                    Model.SetFolderLink(captured.Name, null);
                else
                    LinkFolder(captured);
                // The button text and path come from FolderLink when the row is built, so the
                // whole list is redrawn after either change.
                BuildList();
            };
            linkButton.Margin = new Thickness(0);
            linkButton.Padding = new Thickness(8, 3, 8, 3);
            folder.Children.Add(path);
            folder.Children.Add(linkButton);
            DockPanel.SetDock(folder, Dock.Right);
            line.Children.Add(folder);

            // Locked rows are shown disabled, so their tick can only change through the model,
            // never from this checkbox.
            var check = UiKit.MakeCheck(captured.Name, captured.Ticked, enabled: !captured.Locked);
            // Checked and Unchecked fire only on a real change, so rebuilding the list with the
            // saved Ticked value does not write it back.
            check.Checked += (_, _) => Model.SetTicked(captured.Name, true);
            check.Unchecked += (_, _) => Model.SetTicked(captured.Name, false);
            line.Children.Add(check);

            _listHost.Children.Add(line);
        }
    }

    // The OS folder dialog is injected and may return null (cancelled).
    private void LinkFolder(BookingRow row)
    {
        var folder = _ctx.PickFolder();
        // A cancelled dialog returns null or blank and leaves the row and the message as they
        // were.
        if (string.IsNullOrWhiteSpace(folder)) return;
        if (!_ctx.FolderExists(folder))
        {
            UiKit.Show(_addMessage, "That folder was not found.");
            return;
        }
        Model.SetFolderLink(row.Name, folder);
        // An existing folder off the company drive is still linked; only the warning differs, and
        // a drive folder clears any earlier message.
        UiKit.Show(_addMessage, _ctx.IsOnCompanyDrive(folder)
            ? ""
            : "This folder is not on the company drive, so only this computer can use the link.");
    }

    internal void AddOwn()
    {
        // The model checks the typed name and returns a message, or null when the row was added.
        var error = Model.AddCustom(_ownBox.Text);
        UiKit.Show(_addMessage, error ?? "");
        if (error != null) return;
        // The box is cleared only on success, so a refused name stays for the owner to correct.
        _ownBox.Clear();
        BuildList();
    }

    internal void TypeOwn(string name) => _ownBox.Text = name;

    // Import the ticked set plus the locked standards; the summary counts the new ones.
    public async Task<bool> NextAsync()
    {
        UiKit.Show(_resultMessage, "");
        var importer = _ctx.CreateImporter();
        // Without an importer nothing runs; refreshing the state shows the folder warning and
        // tells the wizard to recheck Next.
        if (importer == null) { RefreshState(); return false; }
        ImportReport report;
        try
        {
            report = await importer.ImportAsync(Model.ImportItems());
        }
        catch (OwnerSetupWrongCompanyException)
        {
            UiKit.Show(_resultMessage, "The signed-in company changed, so nothing was saved. Please sign in again.");
            // Nothing was saved, so the summary count and the result state stay untouched.
            return false;
        }

        // The count is added even when the import had problems, since the rows it did create are
        // counted in Created.
        _summary.BookingsAdded += report.Created;
        // A failure after the import is only logged, because the bookings are already filed and
        // the report should still show.
        try { _ctx.AfterImport(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Logger.Info($"[OwnerSetup] After the bookings ({ex.GetType().Name})."); }
        UiKit.Show(_resultMessage, OwnerSetupText.Join(OwnerSetupText.ReportLines(report, ImportKind.Booking)));
        // A clean import is done; a problem import stays open for a fresh Next or Carry on anyway.
        if (report.AllOk)
        {
            _result = StepState.Done;
            return true;
        }
        // This flag makes a later Carry on anyway count the step as done instead of skipped.
        _importedWithProblems = true;
        _nextLabel = "Try again";
        _secondaryLabel = "Carry on anyway";
        // The labels changed, so the wizard is told to redraw its buttons.
        Changed?.Invoke();
        return false;
    }

    // Moves on: after a problem import the step counts as done, otherwise as skipped.
    public Task<bool> SecondaryAsync()
    {
        // Before any import the secondary button is hidden, so skipping is the result only when
        // reached without an import.
        _result = _importedWithProblems ? StepState.Done : StepState.Skipped;
        return Task.FromResult(true);
    }
}

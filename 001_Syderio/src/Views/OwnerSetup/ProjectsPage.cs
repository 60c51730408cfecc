/*
 * Runs the projects step: the owner picks a folder, the context scans it on a thread pool thread,
 * the model loads the resulting tree, and the page rebuilds the level list and the tick list from
 * the model. One `_building` flag is shared by every rebuild, so the SelectionChanged, Checked and
 * TextChanged events that the page raises itself while filling controls do not call back into the
 * model. The Changed event tells the host to reread NextLabel, SecondaryLabel and NextEnabled.
 * NextAsync imports the ticked rows through an importer from the context, and a partial failure
 * turns the two buttons into a retry and a carry-on.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Services.OwnerSetup;

namespace Syderio.Views.OwnerSetup;

/// <summary>
/// The projects step. The owner chooses the folder that holds their projects. The scan lists the
/// folder names only, and this step ticks the ones to add as projects. The step's state lives in
/// `ProjectsStepModel`. This view does layout, service calls and turning a click into a model call.
/// </summary>
internal sealed class ProjectsPage : IOwnerSetupPage
{
    /// <summary>
    /// The context supplies the folder picker, the scan, the importer and the data folder check,
    /// and the summary collects what this step did for the rest of the setup.
    /// </summary>
    private readonly OwnerSetupContext _ctx;
    private readonly OwnerSetupSummary _summary;

    private readonly StackPanel _root = new();
    private readonly TextBox _folderBox = UiKit.MakeBox();
    private readonly TextBlock _scanMessage = UiKit.Message();
    private readonly StackPanel _levelHost = new();
    /// <summary>
    /// MaxHeight keeps a deep tree to a short scrolling list, so the level list does not push the
    /// tick list down.
    /// </summary>
    private readonly ListBox _levels = new()
    {
        Background = UiKit.Card,
        BorderThickness = new Thickness(0),
        MaxHeight = 110,
        Foreground = UiKit.Body
    };
    private readonly StackPanel _listHost = new();
    private readonly TextBlock _counter = UiKit.Label("", 12, UiKit.Muted, margin: new Thickness(0, 6, 8, 0));
    private readonly CheckBox _typedToggle;
    private readonly TextBox _typedBox = UiKit.MakeBox(multiline: true, height: 110);
    private readonly StackPanel _typedPanel = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _stateMessage = UiKit.Message();
    private readonly TextBlock _resultMessage = UiKit.Message(UiKit.Body);

    /// <summary>
    /// True while BuildLevels or BuildList are filling controls. Event handlers check it so that
    /// programmatic selection and ticking are not fed back into the model.
    /// </summary>
    private bool _building;
    /// <summary>
    /// The host reads these two labels and the result state through properties. NextAsync swaps the
    /// labels after an import with failures.
    /// </summary>
    private string _nextLabel = "Add the ticked projects";
    private string _secondaryLabel = "Skip for now";
    private StepState _result = StepState.Done;
    /// <summary>
    /// Set once an import has had failures. SecondaryAsync then counts the step as done instead of
    /// skipped.
    /// </summary>
    private bool _importedWithProblems;

    public ProjectsPage(OwnerSetupContext ctx, OwnerSetupSummary summary)
    {
        _ctx = ctx;
        _summary = summary;
        // The model is seeded with the project names the context already knows.
        Model = new ProjectsStepModel(ctx.ExistingProjectNames);

        _root.Children.Add(UiKit.Title("Where are your projects?"));
        _root.Children.Add(UiKit.Hint("Choose the folder that holds your projects. SydeRio reads folder names only and opens no files."));

        DockPanel picker = new() { LastChildFill = true };
        Button choose = UiKit.MakeButton("Choose folder", async (_, _) => await ChooseFolderAsync(), false);
        choose.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(choose, Dock.Right);
        picker.Children.Add(choose);
        // The box only displays the path. A folder gets in only through the picker or through
        // ScanAsync.
        _folderBox.IsReadOnly = true;
        picker.Children.Add(_folderBox);
        _root.Children.Add(picker);
        _root.Children.Add(_scanMessage);

        _levelHost.Visibility = Visibility.Collapsed;
        _levelHost.Children.Add(UiKit.Label("Which level is a project? Click a level.", 12, UiKit.Muted, bold: true, margin: new Thickness(0, 12, 0, 4)));
        _levels.SelectionChanged += (_, _) => OnLevelPicked();
        _levelHost.Children.Add(_levels);
        _root.Children.Add(_levelHost);

        StackPanel tickRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 4) };
        // After Tick all or Untick all, the whole list is rebuilt so that every checkbox matches
        // the model again.
        tickRow.Children.Add(UiKit.MakeButton("Tick all", (_, _) => { Model.TickAll(); BuildList(); }, false));
        tickRow.Children.Add(UiKit.MakeButton("Untick all", (_, _) => { Model.UntickAll(); BuildList(); }, false));
        tickRow.Children.Add(_counter);
        _root.Children.Add(tickRow);
        _root.Children.Add(_listHost);

        _typedToggle = UiKit.MakeCheck("I will type the names myself", false);
        _typedToggle.Margin = new Thickness(0, 12, 0, 0);
        _typedToggle.Checked += (_, _) => SetTypedMode(true);
        _typedToggle.Unchecked += (_, _) => SetTypedMode(false);
        _root.Children.Add(_typedToggle);
        _typedPanel.Children.Add(UiKit.Label("One project name per line.", 12, UiKit.Muted, margin: new Thickness(0, 0, 0, 4)));
        // Each edit hands the whole text to the model and rebuilds the list. The flag keeps the
        // page's own text changes from doing this twice.
        _typedBox.TextChanged += (_, _) => { if (!_building) { Model.SetTyped(_typedBox.Text); BuildList(); } };
        _typedPanel.Children.Add(_typedBox);
        _root.Children.Add(_typedPanel);

        _root.Children.Add(_stateMessage);
        _root.Children.Add(_resultMessage);
        // Shows the data folder warning at once if the drive step is not finished.
        RefreshState();
    }

    internal ProjectsStepModel Model { get; }

    /// <summary>
    /// These return the text only while the message is visible, so a message hidden by Show reads
    /// as an empty string.
    /// </summary>
    internal string ResultMessage => _resultMessage.Visibility == Visibility.Visible ? _resultMessage.Text : "";

    internal string StateMessage => _stateMessage.Visibility == Visibility.Visible ? _stateMessage.Text : "";

    internal string ScanMessage => _scanMessage.Visibility == Visibility.Visible ? _scanMessage.Text : "";

    public OwnerSetupStep Step => OwnerSetupStep.Projects;

    public UIElement View => _root;

    public string NextLabel => _nextLabel;

    public string SecondaryLabel => _secondaryLabel;

    public StepState ResultState => _result;

    /// <summary>
    /// Only the data folder gates Next. Pressing Next with nothing ticked is handled inside
    /// NextAsync as a skip.
    /// </summary>
    public bool NextEnabled => _ctx.DataFolderReady();

    public event Action? Changed;

    private void RefreshState()
    {
        UiKit.Show(_stateMessage, _ctx.DataFolderReady()
            ? ""
            : "The company folder is not ready on this computer yet. Finish the drive step first.");
        Changed?.Invoke();
    }

    private async Task ChooseFolderAsync()
    {
        string? folder = _ctx.PickFolder();
        // A cancelled pick gives null or blank and leaves the page as it was.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        await ScanAsync(folder);
    }

    /// <summary>Read the folder on a thread pool thread, read-only, and load it.</summary>
    internal async Task ScanAsync(string folder)
    {
        // The path is shown before the scan, so it stays visible even when the folder cannot be
        // read.
        _folderBox.Text = folder;
        UiKit.Show(_scanMessage, "Looking at the folders...");
        ScanTree tree;
        try
        {
            // Awaiting resumes on the WPF dispatcher's synchronization context, so the control
            // updates below run on the UI thread.
            tree = await Task.Run(() => _ctx.Scan(folder, CancellationToken.None));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only IO, access and argument errors are caught here. The log records just the
            // exception type, and the tree and the lists stay as they were.
            Logger.Info("[OwnerSetup] The folder could not be read (" + ex.GetType().Name + ").");
            UiKit.Show(_scanMessage, "No folders were found there. Choose another folder, or type the project names yourself.");
            return;
        }

        Model.LoadTree(folder, tree);
        _summary.ScannedFolder = folder;
        // Unchecking after LoadTree fires Unchecked if typed mode was on, and SetTypedMode(false)
        // then switches the model to folder mode on the new tree.
        _typedToggle.IsChecked = false;
        // With no folders the message says so, a truncated scan gets the top-levels warning, and
        // otherwise the empty string hides the message.
        UiKit.Show(_scanMessage, tree.FolderCount == 0
            ? "No folders were found there. Choose another folder, or type the project names yourself."
            : tree.Truncated
                ? "The folder is very big, so only the top levels were looked at. Choose a folder deeper down if a project is missing."
                : "");
        // Levels are built first so the selected level matches the model before the rows are
        // drawn.
        BuildLevels();
        BuildList();
        _nextLabel = "Add the ticked projects";
        Changed?.Invoke();
    }

    private void BuildLevels()
    {
        // Setting SelectedItem to the model's current level would otherwise reach OnLevelPicked.
        // The finally block clears the flag even if building throws.
        _building = true;
        try
        {
            _levels.Items.Clear();
            // With no tree, the list is simply emptied.
            foreach (LevelSummary level in Model.Tree?.Levels() ?? Array.Empty<LevelSummary>())
            {
                ListBoxItem item = new() { Content = OwnerSetupText.Level(level), Tag = level.Level, Foreground = UiKit.Body };
                _levels.Items.Add(item);
                if (level.Level == Model.Level)
                {
                    _levels.SelectedItem = item;
                }
            }
            _levelHost.Visibility = _levels.Items.Count > 0 && Model.Tree is not null ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _building = false;
        }
    }

    private void OnLevelPicked()
    {
        if (_building)
        {
            return;
        }
        // A cleared selection gives null and is ignored, as is any item without an int tag.
        if (_levels.SelectedItem is ListBoxItem { Tag: int level })
        {
            Model.SelectLevel(level);
            BuildList();
        }
    }

    /// <summary>
    /// Selecting the item raises SelectionChanged, so a level picked this way goes through
    /// OnLevelPicked just like a click. A level that is not listed changes nothing.
    /// </summary>
    internal void PickLevel(int level)
    {
        foreach (object? obj in _levels.Items)
        {
            if (obj is ListBoxItem item && item.Tag is int l && l == level)
            {
                _levels.SelectedItem = item;
                return;
            }
        }
    }

    private void SetTypedMode(bool typed)
    {
        _typedPanel.Visibility = typed ? Visibility.Visible : Visibility.Collapsed;
        // The level list returns on leaving typed mode only if a scan produced levels.
        _levelHost.Visibility = !typed && _levels.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (typed)
        {
            // The current box text is handed over again, so names typed earlier are kept across a
            // toggle.
            Model.SetTyped(_typedBox.Text);
        }
        else
        {
            Model.UseFolderMode();
        }
        BuildList();
    }

    internal void TypeNames(string text)
    {
        // Checking the toggle first puts the page in typed mode. Setting the text then reaches the
        // model through the TextChanged handler.
        _typedToggle.IsChecked = true;
        _typedBox.Text = text;
    }

    private void BuildList()
    {
        _building = true;
        try
        {
            _listHost.Children.Clear();
            for (int i = 0; i < Model.Rows.Count; i++)
            {
                // Each closure needs its own copy. With three rows, capturing i would make every
                // box report index 3.
                int index = i;
                ProjectsRow row = Model.Rows[i];
                StackPanel text = new();
                text.Children.Add(UiKit.Label(row.Candidate.Name));
                if (!string.IsNullOrEmpty(row.Candidate.Note))
                {
                    text.Children.Add(UiKit.Label(row.Candidate.Note, 11, UiKit.Muted));
                }
                // Rows the model marks as not tickable get a disabled box.
                CheckBox box = UiKit.MakeCheck(text, row.Ticked, row.Candidate.CanTick);
                // A user tick updates only the model and the counter. The list is not rebuilt, so
                // focus and scroll stay put.
                box.Checked += (_, _) => { if (!_building) { Model.SetTicked(index, true); UpdateCounter(); } };
                box.Unchecked += (_, _) => { if (!_building) { Model.SetTicked(index, false); UpdateCounter(); } };
                _listHost.Children.Add(box);
            }
            UpdateCounter();
        }
        finally
        {
            _building = false;
        }
    }

    private void UpdateCounter()
    {
        // The counter stays blank while there are no rows.
        _counter.Text = Model.Rows.Count == 0 ? "" : Model.Counter;
    }

    public async Task<bool> NextAsync()
    {
        UiKit.Show(_resultMessage, "");
        // With nothing ticked, the step ends as skipped and no importer is created.
        if (Model.TickedCount == 0)
        {
            UiKit.Show(_resultMessage, "Nothing is ticked, so nothing was added.");
            _result = StepState.Skipped;
            return true;
        }

        OwnerSetupImporter? importer = _ctx.CreateImporter();
        if (importer is null)
        {
            // With no importer, the data folder warning is refreshed and the page stays put.
            RefreshState();
            return false;
        }

        ImportReport report;
        try
        {
            report = await importer.ImportAsync(Model.ImportItems(), Model.ProjectRootFolders());
        }
        catch (OwnerSetupWrongCompanyException)
        {
            UiKit.Show(_resultMessage, "The signed-in company changed, so nothing was saved. Please sign in again.");
            return false;
        }
        // Created counts add up across tries, so a retry after partial failure adds only what that
        // try created.
        _summary.ProjectsAdded += report.Created;
        try
        {
            // An error after a completed import is logged and does not stop the step.
            // OutOfMemoryException still propagates.
            _ctx.AfterImport();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Info("[OwnerSetup] After the projects (" + ex.GetType().Name + ").");
        }

        UiKit.Show(_resultMessage, OwnerSetupText.Join(OwnerSetupText.ReportLines(report, ImportKind.Project)));
        if (report.Failed == 0)
        {
            _result = StepState.Done;
            return true;
        }
        // Some rows failed: the buttons become Try again and Carry on anyway, and carrying on
        // counts the step as done rather than skipped.
        _importedWithProblems = true;
        // Try again runs NextAsync again, which imports the ticked rows once more.
        _nextLabel = "Try again";
        _secondaryLabel = "Carry on anyway";
        Changed?.Invoke();
        return false;
    }

    public Task<bool> SecondaryAsync()
    {
        // Skipped when nothing was imported yet, done after an import that had failures.
        _result = _importedWithProblems ? StepState.Done : StepState.Skipped;
        return Task.FromResult(true);
    }
}

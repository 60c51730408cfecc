/*
 * Runs a step-by-step WPF wizard that brings a folder into FloSync. The wizard reads its step,
 * texts and errors from a BringInWizardModel and rebuilds its whole body from that model whenever
 * the user moves between steps or a change needs new controls. Step builders fill a shared content
 * panel and button row, and their handlers write choices back into the model. The hooks object
 * does the outside work: picking a folder, scanning off the UI thread, and running, resuming or
 * undoing the bring-in. Every run ends in Finished, which stores the result, shows the done step
 * and reports the result to FinishedAction.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// The bring-in wizard. A compact 500px panel that replaces the dialog body inside the FloSync
/// shell, so the title and close control above it stay.
///
/// Its steps:
///   Choose a folder -> What it is called -> Here or there -> What the server keeps ->
///   Who gets this -> Check before go -> working -> done
/// </summary>
public sealed class FloSyncBringInView : UserControl
{
    /// <summary>
    /// Holds the step, the texts, the choices and the error. The view itself keeps only the scan
    /// flags, the progress and the result.
    /// </summary>
    private readonly BringInWizardModel _m;
    /// <summary>
    /// Any member of the hooks object may be null. Each use checks for null, except the scan, which
    /// relies on Background and Scan being set.
    /// </summary>
    private readonly FloSyncBringInHooks _h;

    /// <summary>
    /// The constructor adds these five elements in a fixed order: step label, title, content,
    /// error, buttons.
    /// </summary>
    private readonly StackPanel _root;
    private readonly TextBlock _stepLabel;
    private readonly TextBlock _title;
    /// <summary>
    /// Rebuild empties and refills this panel and the button panel on every step change. The other
    /// elements stay and only change their text.
    /// </summary>
    private readonly StackPanel _content;
    private readonly TextBlock _error;
    private readonly StackPanel _buttons;

    /// <summary>
    /// Created before each run or resume and cancelled by "Stop and undo". Finished disposes it and
    /// sets it to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Raised by one at the start of each scan. A finishing scan compares the number it captured
    /// with this one, so only the newest scan writes to the model.
    /// </summary>
    private int _scanVersion;
    /// <summary>
    /// While true, Next is disabled and ScanLine shows the checking text.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// The last progress report. It survives rebuilds, so a rebuilt working step shows it again,
    /// and it is reset to null before each run.
    /// </summary>
    private MoveProgress? _progress;
    /// <summary>
    /// The bar and the progress text exist only while the working step is shown. Rebuild sets both
    /// to null, so on any other step ShowProgress only records the report.
    /// </summary>
    private ProgressBar? _bar;
    private TextBlock? _progressText;
    /// <summary>
    /// Set only by Finished and read by BuildDone to choose the message and the buttons.
    /// </summary>
    private BringInResult? _result;

    /// <summary>Fires when the dialog should be closed.</summary>
    public event Action? CloseRequested;

    /// <summary>Called once a bring-in has finished, with its result.</summary>
    public Action<BringInResult>? FinishedAction { get; set; }

    public FloSyncBringInView(BringInWizardModel model, FloSyncBringInHooks hooks)
    {
        _m = model;
        _h = hooks;
        // The width is fixed at 500. Text elements wrap inside it.
        Width = 500;
        Background = Card;

        _root = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
        _stepLabel = new TextBlock { FontSize = 11, Foreground = Grey };
        _title = new TextBlock
        {
            FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink,
            Margin = new Thickness(0, 2, 0, 10),
        };
        _content = new StackPanel();
        _error = new TextBlock
        {
            FontSize = 12, Foreground = RedDark, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
            Tag = "wizard-error",
        };
        _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };

        _root.Children.Add(_stepLabel);
        _root.Children.Add(_title);
        _root.Children.Add(_content);
        _root.Children.Add(_error);
        _root.Children.Add(_buttons);
        Content = _root;
        // Built last, once every part of the layout exists. The view opens on whatever step the
        // model is already on, which need not be the first.
        Rebuild();
    }

    public BringInWizardModel Model => _m;
    public BringInResult? Result => _result;

    /// <summary>True while the bring-in is running.</summary>
    public bool Busy => _m.Step == BringInStep.Working;

    /// <summary>The message under the fields, for the tests.</summary>
    public string ErrorText => _error.Visibility == Visibility.Visible ? _error.Text : "";

    /// <summary>The latest progress line, for the tests.</summary>
    public string ProgressText => _progressText?.Text ?? "";

    /// <summary>
    /// Each brush is frozen once and shared by every instance of the view.
    /// </summary>
    private static readonly Brush Card = Frozen("#1E1E2E");
    private static readonly Brush Ink = Frozen("#FFFFFF");
    private static readonly Brush Grey = Frozen("#9CA3AF");
    private static readonly Brush Purple = Frozen("#7C3AED");
    private static readonly Brush PurpleSoft = Frozen("#3B2F6B");
    private static readonly Brush RedDark = Frozen("#F87171");
    private static readonly Brush Green = Frozen("#34D399");
    private static readonly Brush Amber = Frozen("#FBBF24");
    private static readonly Brush AmberSoft = Frozen("#3A3220");
    private static readonly Brush Line = Frozen("#3A3A5E");
    private static readonly Brush White = Frozen("#FFFFFF");
    private static readonly Brush Input = Frozen("#3A3A5E");
    private static readonly Brush Body = Frozen("#2A2A3E");
    private static readonly Brush BoxEmpty = Frozen("#1E1E2E");
    private static readonly Brush BoxLine = Frozen("#6B7280");
    private static readonly Brush Hover = Frozen("#34344F");

    /// <summary>
    /// The Tag gives each box a fixed name string that identifies it.
    /// </summary>
    private static TextBox DarkTextBox(string text, string tag) => new()
    {
        Text = text, FontSize = 13, Padding = new Thickness(5), Tag = tag,
        Background = Input, Foreground = Ink, CaretBrush = Ink, BorderBrush = Line,
        SelectionBrush = Purple,
    };

    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush read-only, which allows the one static instance to be shared by
        // every view.
        b.Freeze();
        return b;
    }

    private void Rebuild()
    {
        _stepLabel.Text = _m.StepLabel;
        _title.Text = _m.Title;
        // The content and buttons of the old step are thrown away, along with their event
        // handlers.
        _content.Children.Clear();
        _buttons.Children.Clear();
        _bar = null;
        _progressText = null;
        // Clearing these references makes later progress reports and target toggles ignore
        // controls that are no longer shown.
        _whoPanel = null;

        switch (_m.Step)
        {
            case BringInStep.Pick: BuildPick(); break;
            case BringInStep.Name: BuildName(); break;
            case BringInStep.Where: BuildWhere(); break;
            case BringInStep.ServerCopy: BuildServer(); break;
            case BringInStep.Who: BuildWho(); break;
            case BringInStep.Summary: BuildSummary(); break;
            case BringInStep.Working: BuildWorking(); break;
            // Done, and any step value not listed above, shows the result screen.
            default: BuildDone(); break;
        }
        // Called last, so the model's error shows under the new step. A null or empty error hides
        // the line.
        ShowError(_m.Error);
    }

    /// <summary>
    /// Defaults are 12 points, Ink, normal weight, wrapping, and a 6-pixel bottom margin.
    /// </summary>
    private static TextBlock Text(string text, double size = 12, Brush? color = null,
                                  FontWeight? weight = null, Thickness? margin = null) => new()
    {
        Text = text, FontSize = size, Foreground = color ?? Ink, FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0, 0, 0, 6),
    };

    /// <summary>
    /// Buttons appear left to right in call order inside a right-aligned row, so the primary
    /// button, added last, sits at the right edge.
    /// </summary>
    private Button AddButton(string text, Action click, bool primary = false, bool enabled = true)
    {
        var b = FloSyncView.DarkButton(text, primary, 30);
        b.IsEnabled = enabled;
        b.Click += (_, _) => click();
        _buttons.Children.Add(b);
        return b;
    }

    private void ShowError(string? text)
    {
        _error.Text = text ?? "";
        _error.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        // The colour is set again on every call, so the line always shows in red.
        _error.Foreground = RedDark;
    }

    // ---------------- steps ----------------

    private void BuildPick()
    {
        _content.Children.Add(Text(
            "Choose the folder you want to bring into FloSync. It then reaches every company computer.", 12));

        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var box = DarkTextBox(_m.SourceText, "wizard-source");
        // Each edit updates the model's source. While the box is blank no error is shown, so an
        // empty field does not complain, but Next still runs the model's check.
        box.TextChanged += (_, _) =>
        {
            _m.SetSource(box.Text);
            ShowError(string.IsNullOrWhiteSpace(box.Text) ? null : _m.Error);
            RefreshPickNote();
        };
        row.Children.Add(box);

        var browse = FloSyncView.DarkButton("Browse...", false, 30);
        browse.Margin = new Thickness(8, 0, 0, 0);
        browse.Click += (_, _) =>
        {
            // A null or empty result, such as a cancelled picker, leaves the box as it was.
            // Setting box.Text raises TextChanged, so a picked folder follows the same path as
            // typed text.
            var picked = _h.PickFolder?.Invoke();
            if (!string.IsNullOrEmpty(picked)) box.Text = picked;
        };
        Grid.SetColumn(browse, 1);
        row.Children.Add(browse);
        _content.Children.Add(row);

        // The note is filled once here, so a source already in the model shows its note when the
        // user comes back to this step.
        _pickNote = Text("", 12, Green, margin: new Thickness(0, 8, 0, 0));
        _pickNote.Tag = "wizard-source-note";
        _content.Children.Add(_pickNote);
        RefreshPickNote();

        AddButton("Cancel", () => CloseRequested?.Invoke());
        AddButton("Next", GoNext, primary: true);
    }

    private TextBlock? _pickNote;

    private void RefreshPickNote()
    {
        if (_pickNote == null) return;

        // No source gives an empty note. A source already on Q: gets the stay-in-place line, and
        // any other source gets the on-this-PC line.
        _pickNote.Text = _m.Source == null ? ""
            : _m.Source.Mode == BringInMode.AlreadyOnQ ? "This folder is already on Q:, so it stays where it is."
            : "This folder is on this PC, outside Q:.";
    }

    private void BuildName()
    {
        _content.Children.Add(Text(
            "The name everyone in the company sees for this folder.", 12));

        var box = DarkTextBox(_m.NameText, "wizard-name");
        // Typing stops at 60 characters. The model's SetName still sees every change below that
        // length.
        box.MaxLength = 60;
        var where = Text("", 11, Grey, margin: new Thickness(0, 6, 0, 0));
        where.Tag = "wizard-name-where";

        void RefreshWhere()
        {
            where.Text = _m.Source == null ? ""
                : _m.Mode == BringInMode.AlreadyOnQ ? "The folder stays at " + _m.Source!.Path + "."
                : _m.TargetPath != null ? "The folder will be at " + _m.TargetPath + "." : "";
        }
        box.TextChanged += (_, _) => { _m.SetName(box.Text); ShowError(_m.Error); RefreshWhere(); };
        _content.Children.Add(box);
        _content.Children.Add(where);
        RefreshWhere();

        AddButton("Back", GoBack);
        AddButton("Next", GoNext, primary: true);
        // Focus and select-all wait for Loaded, when the box is part of the visual tree.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
    }

    private void BuildWhere()
    {
        // A source already on Q: gets no choice between modes and no scan line.
        if (_m.Source != null && _m.Source.Mode == BringInMode.AlreadyOnQ)
        {
            _content.Children.Add(Text("This folder is already on Q:, so it stays where it is.", 13));
            _content.Children.Add(Text("Nothing is moved. The folder is only added to FloSync.", 12, Grey));
        }
        else
        {
            // IsChecked is set before the Checked handlers are attached below, so building the
            // step does not call ChooseMode.
            var move = new RadioButton { GroupName = "bring-in-where", IsChecked = _m.Mode == BringInMode.MoveIntoQ,
                Tag = "wizard-mode-move", Margin = new Thickness(0, 0, 0, 2),
                Content = new TextBlock { Text = "Move into Q:", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink } };
            var link = new RadioButton { GroupName = "bring-in-where", IsChecked = _m.Mode == BringInMode.LinkInPlace,
                Tag = "wizard-mode-link", Margin = new Thickness(0, 12, 0, 2),
                Content = new TextBlock { Text = "Advanced: link it where it is", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink } };

            // Checked fires only when a button becomes selected, and ChooseMode ignores the mode
            // already chosen.
            move.Checked += (_, _) => ChooseMode(BringInMode.MoveIntoQ);
            link.Checked += (_, _) => ChooseMode(BringInMode.LinkInPlace);

            _content.Children.Add(move);
            // The literal <name> is replaced by the trimmed name. For example, a name of "  Plans
            // " gives "Q:\Plans".
            _content.Children.Add(Text($"The folder is moved into Q:\\<name>. It is no longer in its old place.".Replace("<name>", _m.NameText.Trim()),
                11, Grey, margin: new Thickness(22, 0, 0, 0)));
            _content.Children.Add(link);
            _content.Children.Add(Text($"The folder stays where it is on this PC and appears on Q:\\<name> on every other PC. Only choose this if the folder must stay in its place.".Replace("<name>", _m.NameText.Trim()),
                11, Grey, margin: new Thickness(22, 0, 0, 0)));

            // Size and file count, once, so the next step can say how long this takes.
            var scan = Text(ScanLine(), 12, Grey, margin: new Thickness(0, 12, 0, 0));
            scan.Tag = "wizard-scan";
            _content.Children.Add(scan);
        }

        AddButton("Back", GoBack);
        // "Check again" appears only when a scan result exists together with a model error and a
        // scan applies to this mode. It clears the scan and starts a new one.
        if (_m.Scan != null && _m.Error != null && _m.ScanApplies)
            AddButton("Check again", () => { _m.ClearScan(); Rebuild(); StartScan(); });
        // Next stays disabled while a scan runs, so the user cannot move on without the size and
        // file count.
        AddButton("Next", GoNext, primary: true, enabled: !_scanning);

        // StartScan rebuilds this step itself. At that point _scanning is already true, so that
        // rebuild does not start a second scan.
        if (_m.NeedsScan && !_scanning) StartScan();
    }

    /// <summary>
    /// Gives an empty line when no scan applies and the checking text while a scan runs. Otherwise
    /// it gives the count and size, for example 1,234 files in the invariant "N0" format, or "1
    /// file" for one.
    /// </summary>
    private string ScanLine()
    {
        if (!_m.ScanApplies) return "";
        if (_scanning || _m.Scan == null) return "Checking the folder...";
        var size = _m.Scan.Files.Count.ToString("N0", CultureInfo.InvariantCulture)
                   + (_m.Scan.Files.Count == 1 ? " file, " : " files, ")
                   + FolderMover.Size(_m.Scan.Bytes) + ".";
        // A link never copies anything, so the check results do not apply.
        if (_m.Mode != BringInMode.MoveIntoQ || _m.Error != null) return size;
        return size + " Every file is checked in the new place before the old folder is removed.";
    }

    private void ChooseMode(BringInMode mode)
    {
        // Re-checking a radio button that is already selected changes nothing.
        if (_m.Mode == mode) return;
        _m.SetMode(mode);
        // The old scan was taken under the other mode, so it is cleared. The rebuild can then
        // start a new scan if the model needs one.
        _m.ClearScan();
        Rebuild();
    }

    /// <summary>Scans the source off the UI thread. The version stops a scan that took too long overwriting a newer one.</summary>
    private async void StartScan()
    {
        // Only scans when there is a source and the current mode uses a scan.
        if (_m.Source == null || !_m.ScanApplies) return;
        var version = ++_scanVersion;
        _scanning = true;
        // The path and mode are captured before the await, so later changes in the model do not
        // alter this scan.
        var path = _m.Source!.Path;
        var mode = _m.Mode;
        // Rebuilds at once to show the checking text and the disabled Next.
        Rebuild();

        MoveScan? scan = null;
        // The scan is passed no token, so it cannot be stopped. An outdated result is dropped by
        // the version check instead. The await returns to the UI thread, which the following code
        // needs to touch controls.
        try { scan = await _h.Background!(() => _h.Scan!(path, mode, CancellationToken.None)); }
        catch (Exception ex)
        {
            if (version != _scanVersion) return;   // a newer scan is in charge
            _scanning = false;
            _m.ClearScan();
            // Next was disabled while scanning. The step is not rebuilt here, because a rebuild
            // would start the same scan again at once.
            foreach (var child in _buttons.Children) if (child is Button b) b.IsEnabled = true;
            ShowError("The folder could not be checked: " + ex.Message);
            return;
        }
        // Drops the result when another scan began after this one, so a slow scan cannot overwrite
        // a newer one. The exception path above makes the same check.
        if (version != _scanVersion) return;   // a newer scan is in charge
        // Applying the scan and rebuilding shows the count and size and enables Next again.
        _scanning = false;
        _m.ApplyScan(scan!);
        Rebuild();
    }

    private void BuildServer()
    {
        // The full-files choice is selected when the model does not hold placeholders, and the two
        // buttons share a group so they exclude each other.
        var full = new RadioButton { GroupName = "bring-in-server", IsChecked = !_m.ServerHoldsPlaceholders,
            Tag = "wizard-server-full", Content = new TextBlock { Text = "Full files on the server",
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink } };
        var holders = new RadioButton { GroupName = "bring-in-server", IsChecked = _m.ServerHoldsPlaceholders,
            Tag = "wizard-server-placeholders", Margin = new Thickness(0, 12, 0, 2),
            Content = new TextBlock { Text = "Placeholders only on the server (for archives)",
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink } };

        var warning = new Border
        {
            Background = AmberSoft, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(22, 4, 0, 0), Tag = "wizard-server-warning",
            Child = Text("Warning: the files then live only in the cloud and on the PCs that keep them. The server holds no copy, so if no PC keeps a file and the cloud copy is lost, the file is lost.",
                12, Amber, FontWeights.SemiBold, new Thickness(0)),
        };
        // The warning starts visible only when placeholders are already chosen.
        warning.Visibility = _m.ServerHoldsPlaceholders ? Visibility.Visible : Visibility.Collapsed;

        // The model receives the strings "full" or "placeholders". The warning is shown or hidden
        // directly, without a rebuild.
        full.Checked += (_, _) => { _m.SetServerCopy("full"); warning.Visibility = Visibility.Collapsed; };
        holders.Checked += (_, _) => { _m.SetServerCopy("placeholders"); warning.Visibility = Visibility.Visible; };

        _content.Children.Add(Text("Should the server keep a full copy of this folder?", 12));
        _content.Children.Add(full);
        _content.Children.Add(Text("The server keeps a complete copy of every file. This is the normal choice.", 11, Grey, margin: new Thickness(22, 0, 0, 0)));
        _content.Children.Add(holders);
        _content.Children.Add(Text("For archives that nobody needs on the server. The PCs still choose what to keep.", 11, Grey, margin: new Thickness(22, 0, 0, 0)));
        _content.Children.Add(warning);

        AddButton("Back", GoBack);
        AddButton("Next", GoNext, primary: true);
    }

    private FloSyncWhoPanel? _whoPanel;

    private void BuildWho()
    {
        _content.Children.Add(Text("Tick the computers and the clouds that should get this folder. The server always gets it. Nothing moves and nothing is shared before you press Start.", 12, Grey));

        // The panel gets a hint for each target, the sensitive warning as a fixed value, and the
        // copies warning as a function it can read again. Its change callback informs the model
        // and updates the error.
        _whoPanel = new FloSyncWhoPanel(
            _m.Who,
            t => HintOf(t),
            _m.SensitiveWarning,
            () => _m.CopiesWarning,
            () =>
            {
                _m.WhoChanged();
                ShowError(_m.Error);
            });
        _content.Children.Add(_whoPanel);

        AddButton("Back", GoBack);
        AddButton("Next", GoNext, primary: true);
    }

    /// <summary>
    /// The checks run in order. The server comes first, then this PC, then a computer that does not
    /// keep everything, which shows "placeholders". A cloud always falls through to "keeps every
    /// file".
    /// </summary>
    private string HintOf(BringInTarget t)
    {
        if (t.Kind == AccessTargetKind.Server)
            return "always gets it" + (_m.ServerHoldsPlaceholders ? ", placeholders only" : ", keeps every file");
        if (t.IsThisPc) return "the files come from here";
        if (t.Kind != AccessTargetKind.Cloud && !t.KeepsEverything) return "placeholders";
        return "keeps every file";
    }

    /// <summary>Flips one target the way a click does. For the tests, which have no window.</summary>
    internal void ToggleTarget(string id)
    {
        // With the panel shown, the panel's toggle runs its own change path. Without it, the model
        // is flipped directly and its error is shown.
        if (_whoPanel != null) _whoPanel.Toggle(id);
        else { _m.SetChosen(id, !_m.IsChosen(id)); ShowError(_m.Error); }
    }

    /// <summary>The panel of the who step, or null on any other step.</summary>
    internal FloSyncWhoPanel? WhoPanel => _m.Step == BringInStep.Who ? _whoPanel : null;

    /// <summary>The warning about copies shown on the who step.</summary>
    public string CopiesWarningText => _whoPanel?.CopiesWarningText ?? "";

    private void BuildSummary()
    {
        foreach (var line in _m.SummaryLines())
        {
            // Lines starting with "Warning:" show in amber and semibold. All other lines show in
            // Ink at normal weight.
            var t = Text(line, 13, line.StartsWith("Warning:", StringComparison.Ordinal) ? Amber : Ink,
                         line.StartsWith("Warning:", StringComparison.Ordinal) ? FontWeights.SemiBold : null);
            t.Tag = "wizard-summary";
            _content.Children.Add(t);
        }
        AddButton("Back", GoBack);
        // The task is discarded, and StartAsync turns any exception from the run into a result
        // itself.
        AddButton("Start", () => { _ = StartAsync(); }, primary: true);
    }

    private void BuildWorking()
    {
        // The bar starts indeterminate. ShowProgress switches it to a filling bar once byte counts
        // arrive.
        _bar = new ProgressBar
        {
            Height = 10, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 4, 0, 8),
            Tag = "wizard-progress", IsIndeterminate = true,
        };
        // If the step is rebuilt during a run, it shows the last report again instead of
        // "Starting...".
        _progressText = Text(_progress == null ? "Starting..." : FormatProgress(_progress), 12, Grey);
        _progressText.Tag = "wizard-progress-text";
        _content.Children.Add(_bar);
        _content.Children.Add(_progressText);
        _content.Children.Add(Text("Keep Syderio open. The old folder is only removed after every file has been checked in the new place.", 11, Grey));

        // Cancelling reaches the running hook through the token. The outcome still arrives through
        // Finished.
        AddButton("Stop and undo", () => _cts?.Cancel());
    }

    private void BuildDone()
    {
        // With no result yet, the step counts as a failure with an empty message.
        var ok = _result?.Ok ?? false;
        var line = Text(_result?.Message ?? "", 13, ok ? Green : RedDark);
        line.Tag = "wizard-result";
        _content.Children.Add(line);

        if (!ok && _result != null)
        {
            var id = _result.JournalId;
            // The move only counts as stopped halfway when there is a journal id, a Resume hook,
            // and a move that ended Stopped or Cancelled. A null Move never matches.
            var halfway = id != null && _h.Resume != null
                          && _result.Move?.Outcome is MoveOutcome.Stopped or MoveOutcome.Cancelled;
            if (halfway)
            {
                AddButton("Undo the move", () => UndoMove(id!));
                AddButton("Try again", () => { _ = ResumeAsync(id!); }, primary: true);
            }
            else if (_result.Move is not { Outcome: MoveOutcome.Failed })
            {
                AddButton("Try again", () => { _m.BackToSummary(); Rebuild(); }, primary: true);
            }
        }
        // Close is the primary button only after a success.
        AddButton("Close", () => CloseRequested?.Invoke(), primary: ok);
    }

    // ---------------- navigation ----------------

    internal void GoNext()
    {
        // The model decides whether to advance. The view rebuilds in either case, then shows the
        // error again if the model refused.
        var ok = _m.Next();
        Rebuild();
        if (!ok) ShowError(_m.Error);
    }

    internal void GoBack()
    {
        // Back is not checked by the view. The model decides where it goes.
        _m.Back();
        Rebuild();
    }

    // ---------------- work ----------------

    private IProgress<MoveProgress> NewProgress() => new UiProgress(Dispatcher, ShowProgress);

    internal void ShowProgress(MoveProgress p)
    {
        // The report is kept even when no working controls exist, so a later BuildWorking can show
        // it.
        _progress = p;
        if (_progressText != null) _progressText.Text = FormatProgress(p);
        if (_bar != null)
        {
            // Determinate while copying, so the bar visibly fills; back to indeterminate for
            // the parts that have no byte count.
            var determinate = p.Phase is "Copying" or "Checking the copy" && p.BytesTotal > 0;
            _bar.IsIndeterminate = !determinate;
            // Clamping keeps the value between 0 and 100 even if BytesDone runs past BytesTotal.
            // The division is reached only when BytesTotal is greater than 0.
            if (determinate) _bar.Value = Math.Clamp(100.0 * p.BytesDone / p.BytesTotal, 0, 100);
        }
    }

    /// <summary>
    /// Known phases get fixed wording. For example, Copying with 3 of 10 files gives "Copying 3 of
    /// 10 files, " followed by both sizes. Any other phase is shown with "..." appended.
    /// </summary>
    internal static string FormatProgress(MoveProgress p)
    {
        var files = p.FilesDone.ToString("N0", CultureInfo.InvariantCulture) + " of " +
                    p.FilesTotal.ToString("N0", CultureInfo.InvariantCulture) + " files";
        return p.Phase switch
        {
            "Checking" => "Checking the folder...",
            "Copying" => "Copying " + files + ", " + FolderMover.Size(p.BytesDone) + " of " + FolderMover.Size(p.BytesTotal),
            "Checking the copy" => "Checking every file in the new place (" + files + ")",
            "Removing the old folder" => "Removing the old folder...",
            _ => p.Phase + "...",
        };
    }

    private async Task StartAsync()
    {
        if (_h.Run == null)
        {
            ShowError("Nothing can be brought in here.");
            return;   // not wired up - the wizard never got a mover
        }
        // A null request means the model refused to start, and the rebuild shows its step and
        // error.
        var req = _m.Start();
        if (req == null) { Rebuild(); return; }

        _progress = null;
        // The token source must exist before the rebuild, so the "Stop and undo" button can cancel
        // it.
        _cts = new CancellationTokenSource();
        Rebuild();

        BringInResult res;
        // A cancellation and any other exception are both turned into a failed result, so every
        // path ends in Finished.
        try { res = await _h.Run(req, NewProgress(), _cts.Token); }
        catch (OperationCanceledException) { res = new BringInResult(false, "Stopped. The original folder was not touched."); }
        catch (Exception ex) { res = new BringInResult(false, "The folder could not be brought in: " + ex.Message); }

        Finished(res);
    }

    /// <summary>
    /// Resumes the journal with the given id. The model is sent back to the summary and started
    /// again, which moves it forward to the working step.
    /// </summary>
    private async Task ResumeAsync(string id)
    {
        if (_h.Resume == null) return;
        _m.BackToSummary();
        var req = _m.Start();
        _progress = null;
        _cts = new CancellationTokenSource();
        Rebuild();

        BringInResult res;
        // The journal id tells the hook which interrupted move to continue. Exceptions become
        // failed results, as in StartAsync.
        try { res = await _h.Resume(id, NewProgress(), _cts.Token); }
        catch (OperationCanceledException) { res = new BringInResult(false, "Stopped."); }
        catch (Exception ex) { res = new BringInResult(false, "The move could not be continued: " + ex.Message); }

        Finished(res);
    }

    /// <summary>
    /// Runs on the UI thread. Without an Undo hook, the result says there was nothing to undo.
    /// </summary>
    private void UndoMove(string id)
    {
        var res = _h.Undo?.Invoke(id) ?? new BringInResult(false, "Nothing to undo.");
        Finished(res);
    }

    private void Finished(BringInResult res)
    {
        // The result is stored before the rebuild, because BuildDone reads it.
        _result = res;
        _cts?.Dispose();
        _cts = null;
        // Completing the model moves it to its final step, so the rebuild shows the result.
        // FinishedAction runs only after that screen is in place.
        _m.Complete();
        Rebuild();
        FinishedAction?.Invoke(res);
    }
}

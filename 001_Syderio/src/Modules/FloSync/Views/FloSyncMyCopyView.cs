/*
 * A WPF control that walks the user through bringing their own copy of a folder into a company
 * folder: choose the company folder, choose their own folder, clear the old sync tool, check, run,
 * then see the result. The model holds the step, the choices, the error and the result. The view
 * reads the model and calls its methods, and after every change Rebuild redraws the step area from
 * scratch. All real work goes through host-supplied hooks: picking a folder, previewing, stopping
 * the old tool, running and opening the list. The preview and the run are awaited on the window's
 * thread, and their progress comes back through UiProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views
{
    /// The "Bring in my files" wizard, as one window with a step across the top and a
    /// Back and Next at the bottom.
    public sealed class FloSyncMyCopyView : UserControl
    {
        /// <summary>
        /// Each brush is parsed and frozen once and then shared by every instance; frozen brushes
        /// are read-only and can be used from any thread.
        /// </summary>
        private static readonly Brush Card = Frozen("#1E1E2E");
        private static readonly Brush Ink = Frozen("#FFFFFF");
        private static readonly Brush Grey = Frozen("#9CA3AF");
        private static readonly Brush Purple = Frozen("#7C3AED");
        private static readonly Brush RedDark = Frozen("#F87171");
        private static readonly Brush Green = Frozen("#34D399");
        private static readonly Brush Amber = Frozen("#FBBF24");
        private static readonly Brush Line = Frozen("#3A3A5E");
        private static readonly Brush Input = Frozen("#3A3A5E");

        /// <summary>
        /// Source of truth for the step, choices, error and result. The view keeps no wizard state
        /// of its own beyond the fields below.
        /// </summary>
        private readonly MyCopyWizardModel _m;
        /// <summary>
        /// The host's callbacks. The view checks each one it uses for null before calling it, and
        /// shows a message or does nothing when it is missing.
        /// </summary>
        private readonly FloSyncMyCopyHooks _h;
        private readonly StackPanel _root;
        private readonly TextBlock _stepLabel;
        private readonly TextBlock _title;
        private readonly StackPanel _content;
        private readonly TextBlock _error;
        private readonly StackPanel _buttons;
        /// <summary>
        /// Exists only while a run is under way. The Stop button cancels it, and StartAsync
        /// disposes and clears it once the run ends.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The last progress report, kept so that a redraw during a run shows it instead of
        /// "Starting...". StartAsync resets it before each run.
        /// </summary>
        private MyCopyProgress _progress;
        /// <summary>
        /// Set only by BuildWorking and cleared at every Rebuild, so progress reports outside the
        /// Working step update no bar or text.
        /// </summary>
        private ProgressBar _bar;
        private TextBlock _progressText;
        /// <summary>
        /// True while a preview runs. Back and Next on the copy step are disabled, and a second
        /// LookAndGoNextAsync returns at once.
        /// </summary>
        private bool _looking;
        /// <summary>
        /// Raised at each preview start; a preview is applied only if no newer one has started
        /// since.
        /// </summary>
        private int _lookVersion;
        /// <summary>
        /// The note that ShowLooking writes preview progress into; BuildCopy replaces it each time
        /// the copy step is drawn.
        /// </summary>
        private TextBlock _copyNote;

        /// <summary>
        /// Turns a "#RRGGBB" string into a solid brush through ColorConverter and freezes it.
        /// </summary>
        private static Brush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds the fixed frame once (step label, title, content area, error line, button row),
        /// then fills it for the model's current step.
        /// </summary>
        public FloSyncMyCopyView(MyCopyWizardModel model, FloSyncMyCopyHooks hooks)
        {
            _m = model;
            _h = hooks;
            Width = 540;
            Background = Card;
            _root = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            _stepLabel = new TextBlock { FontSize = 11, Foreground = Grey };
            _title = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 2, 0, 10) };
            _content = new StackPanel();
            // Collapsed until ShowError gets non-empty text, so an empty error takes no space.
            _error = new TextBlock { FontSize = 12, Foreground = RedDark, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed, Tag = "wizard-error" };
            _buttons = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            _root.Children.Add(_stepLabel);
            _root.Children.Add(_title);
            _root.Children.Add(_content);
            _root.Children.Add(_error);
            _root.Children.Add(_buttons);
            Content = _root;
            Rebuild();
        }

        /// The window behind this, so it can be closed.
        public event Action CloseRequested;

        public MyCopyWizardModel Model => _m;

        /// The finished result.
        public MyCopyResult Result => _m.Result;

        /// <summary>
        /// True only while the model reports the Working step.
        /// </summary>
        public bool Busy => _m.Step == MyCopyStep.Working;

        public string ErrorText => _error.Visibility == Visibility.Visible ? _error.Text : "";

        /// What the progress line currently says.
        public string ProgressText => _progressText?.Text ?? "";

        /// Called on the window's own thread once a sync's outcome is known.
        public Action<MyCopyResult> FinishedAction { get; set; }

        /// <summary>
        /// Throws away every content control and button and builds them again from the model.
        /// Anything the user types must therefore already be in the model, which is why the source
        /// box pushes each edit at once.
        /// </summary>
        private void Rebuild()
        {
            _stepLabel.Text = _m.StepLabel;
            _title.Text = _m.Title;
            _content.Children.Clear();
            _buttons.Children.Clear();
            // Cleared here so ShowProgress touches these only when the Working step has just
            // created them.
            _bar = null;
            _progressText = null;
            switch (_m.Step)
            {
                case MyCopyStep.Folder:
                    BuildFolder();
                    break;
                case MyCopyStep.Copy:
                    BuildCopy();
                    break;
                case MyCopyStep.Tool:
                    BuildTool();
                    break;
                case MyCopyStep.Check:
                    BuildCheck();
                    break;
                case MyCopyStep.Working:
                    BuildWorking();
                    break;
                // Any step not listed above, including the finished state, shows the result page.
                default:
                    BuildDone();
                    break;
            }
            // Ending with the model's error means each redraw shows or hides the error line to
            // match the model.
            ShowError(_m.Error);
        }

        /// <summary>
        /// Defaults are white 12-point wrapping text with a 6-pixel bottom margin; a null color or
        /// weight falls back to them.
        /// </summary>
        private static TextBlock Text(string text, double size = 12, Brush color = null, FontWeight? weight = null, Thickness? margin = null)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = color ?? Ink,
                FontWeight = weight ?? FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Margin = margin ?? new Thickness(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// Buttons are appended in call order to a right-aligned row, so the first one added sits
        /// leftmost, e.g. Back before Next.
        /// </summary>
        private Button AddButton(string text, Action click, bool primary = false, bool enabled = true, string tag = null)
        {
            Button button = FloSyncView.DarkButton(text, primary, 30);
            button.IsEnabled = enabled;
            if (tag != null) button.Tag = tag;
            button.Click += (_, _) => click();
            _buttons.Children.Add(button);
            return button;
        }

        private void ShowError(string text)
        {
            _error.Text = text ?? "";
            _error.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            // Resets the colour to red each time the line is shown.
            _error.Foreground = RedDark;
        }

        // Step 1. -------------------------------------------------------------

        private void BuildFolder()
        {
            _content.Children.Add(Text("Pick the company folder you have your own copy of. Your copy is brought into it. Nothing is deleted."));
            foreach (MyCopyFolderChoice f in _m.Folders)
            {
                var radio = new RadioButton
                {
                    GroupName = "my-copy-folder",
                    IsChecked = _m.Folder?.FolderId == f.FolderId,
                    Tag = "wizard-folder:" + f.FolderId,
                    Margin = new Thickness(0, 4, 0, 0),
                    Content = new TextBlock { Text = f.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink, ToolTip = f.Path }
                };
                string id = f.FolderId;
                // Each radio's handler passes its own choice's id to the model.
                radio.Checked += (_, _) => _m.SelectFolder(id);
                _content.Children.Add(radio);
            }
            AddButton("Cancel", () => CloseRequested?.Invoke());
            // Next is disabled when there are no folders to pick.
            AddButton("Next", GoNext, primary: true, enabled: _m.Folders.Count > 0);
        }

        // Step 2. -------------------------------------------------------------

        private void BuildCopy()
        {
            // Falls back to "it" when no folder has been chosen.
            _content.Children.Add(Text("Choose the folder that holds your own copy of " + (_m.Folder?.Name ?? "it") + ". It must be outside the drive."));
            var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var box = new TextBox
            {
                Text = _m.OldFolderText,
                FontSize = 13,
                Padding = new Thickness(5),
                Tag = "wizard-source",
                Background = Input,
                Foreground = Ink,
                CaretBrush = Ink,
                BorderBrush = Line,
                SelectionBrush = Purple
            };
            // Any edit is taken at once, so the folder used is always the one shown in this box.
            box.TextChanged += (_, _) =>
            {
                // The text is set in the initializer before this handler is attached, so drawing
                // the step does not call SetOldFolder; only real edits do.
                _m.SetOldFolder(box.Text);
                // A stale error is hidden as soon as the user types.
                ShowError(null);
            };
            row.Children.Add(box);
            Button browse = FloSyncView.DarkButton("Browse...", false, 30);
            browse.Margin = new Thickness(8, 0, 0, 0);
            browse.Click += (_, _) =>
            {
                // A missing hook, or an empty or null path, leaves the box unchanged. Setting
                // box.Text fires TextChanged, so the model gets the picked path too.
                string path = _h.PickFolder?.Invoke();
                if (!string.IsNullOrEmpty(path)) box.Text = path;
            };
            Grid.SetColumn(browse, 1);
            row.Children.Add(browse);
            _content.Children.Add(row);
            _content.Children.Add(Text("Do not drag the folder into the drive with Explorer. Explorer replaces files by name, not by content, and could put an older file over the server's version.",
                11, Grey, null, new Thickness(0, 8, 0, 0)));
            // LookAndGoNextAsync sets _looking and redraws, so during a preview this note reads
            // "Looking at your folder..." until ShowLooking replaces it.
            _copyNote = Text(_looking ? "Looking at your folder..." : "",
                12, Green, null, new Thickness(0, 8, 0, 0));
            _copyNote.Tag = "wizard-looking";
            _content.Children.Add(_copyNote);
            AddButton("Back", GoBack, enabled: !_looking);
            // The task is discarded; LookAndGoNextAsync catches failures of the preview itself and
            // shows them.
            AddButton("Next", () => _ = LookAndGoNextAsync(), primary: true, enabled: !_looking);
        }

        // Step 3. -------------------------------------------------------------

        private void BuildTool()
        {
            // The guard comes from the preview; with no preview it is null, and neither the stop
            // section nor the checkbox is shown.
            MyCopyGuard g = _m.Preview?.Guard;
            foreach (string line in _m.ToolLines())
            {
                // Only a line exactly equal to this hint text is drawn grey; every other line is
                // white.
                bool hint = line == "Do not drag the folder into the drive with Explorer. Explorer replaces files by name, not by content, and could put an older file over the server's version.";
                var block = Text(line, 12, hint ? Grey : Ink);
                block.Tag = "wizard-tool-line";
                _content.Children.Add(block);
            }
            if (g != null && g.ResilioMustStop)
            {
                var stop = Text("Resilio Sync is still syncing this folder. Stop it for this folder first, otherwise it would delete your files for everyone.",
                    12, Amber, FontWeights.SemiBold);
                stop.Tag = "wizard-resilio";
                _content.Children.Add(stop);
                AddButton("Stop Resilio for this folder", () => _ = StopResilioAsync(), tag: "wizard-stop-resilio");
            }
            if (g != null && g.NeedsConfirmation)
            {
                var confirm = new CheckBox
                {
                    Content = new TextBlock { Text = "I switched my old sync tool off for this folder.", Foreground = Ink,
                        FontSize = 12, TextWrapping = TextWrapping.Wrap },
                    IsChecked = _m.Confirmed,
                    Tag = "wizard-confirm",
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // Checking clears any error on screen; unchecking only updates the model.
                confirm.Checked += (_, _) => { _m.SetConfirmed(true); ShowError(null); };
                confirm.Unchecked += (_, _) => _m.SetConfirmed(false);
                _content.Children.Add(confirm);
            }
            AddButton("Back", GoBack, enabled: true);
            // Both buttons are always enabled; GoNext leaves it to the model's Next to refuse, and
            // its error is then shown.
            AddButton("Next", GoNext, primary: true, enabled: true);
        }

        // Step 4. -------------------------------------------------------------

        private void BuildCheck()
        {
            foreach (string line in _m.CheckLines())
            {
                var block = Text(line, 13);
                block.Tag = "wizard-summary";
                _content.Children.Add(block);
            }
            foreach (string problem in _m.Problems)
            {
                var warn = Text(problem, 12, Amber, FontWeights.SemiBold);
                warn.Tag = "wizard-problem";
                _content.Children.Add(warn);
            }
            AddButton("Back", GoBack);
            // Start is enabled only when the model reports CanStart.
            AddButton("Start", () => _ = StartAsync(), primary: true, enabled: _m.CanStart, tag: "wizard-start");
        }

        // Working. ------------------------------------------------------------

        private void BuildWorking()
        {
            // Starts indeterminate; ShowProgress switches it to a percentage once a report has a
            // Total above zero.
            _bar = new ProgressBar { Height = 10, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 4, 0, 8), Tag = "wizard-progress", IsIndeterminate = true };
            // A redraw mid-run shows the last report rather than "Starting...".
            _progressText = Text(_progress == null ? "Starting..." : FormatProgress(_progress),
                12, Grey);
            _progressText.Tag = "wizard-progress-text";
            _content.Children.Add(_bar);
            _content.Children.Add(_progressText);
            _content.Children.Add(Text("Keep Syderio open. A file only leaves your old folder after its copy has been checked, and then it goes to a place where it is kept for 30 days.",
                11, Grey));
            // Stop only cancels the token; the run stops when the hook observes it, and StartAsync
            // turns the resulting cancellation into a Stopped result.
            AddButton("Stop", () => _cts?.Cancel());
        }

        // Done. ---------------------------------------------------------------

        private void BuildDone()
        {
            MyCopyResult res = _m.Result;
            bool ok = res?.Ok ?? false;
            // Green when the result is Ok, amber when it was stopped, red otherwise, including
            // when there is no result.
            var block = Text(DoneMessage(res), 13, ok ? Green : (res != null && res.State == MyCopyState.Stopped ? Amber : RedDark));
            block.Tag = "wizard-result";
            _content.Children.Add(block);
            if (res != null)
            {
                if (res.Pending.Count > 0)
                {
                    // At most five pending lines are listed, whatever the count.
                    foreach (string p in System.Linq.Enumerable.Take(res.Pending, 5))
                        _content.Children.Add(Text(p, 11, Amber));
                }
                if (res.ListFile != null && _h.Open != null)
                {
                    string list = res.ListFile;
                    AddButton("See list", () => _h.Open(list), tag: "wizard-see-list");
                }
                // Try again returns the model to the check step for Done, Stopped and Partial
                // results, but not for other states such as Failed.
                if (res.State is MyCopyState.Done or MyCopyState.Stopped or MyCopyState.Partial)
                    AddButton("Try again", () => { _m.BackToCheck(); Rebuild(); }, primary: true, tag: "wizard-try-again");
            }
            // Close is the primary button only after a successful result.
            AddButton("Close", () => CloseRequested?.Invoke(), primary: ok, enabled: true);
        }

        /// <summary>
        /// Builds the result text. For Done, each nonzero count adds a phrase in a fixed order with
        /// singular or plural wording. For example, Same 1 and CopiedUp 3 give "Your copy is in. 1
        /// file is now the real file, with nothing sent, 3 files were copied up." Counts use
        /// invariant grouping, so 1234 prints as "1,234".
        /// </summary>
        internal static string DoneMessage(MyCopyResult res)
        {
            if (res == null) return "";
            static string N(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            switch (res.State)
            {
                case MyCopyState.Done:
                    var parts = new List<string>();
                    if (res.Same > 0) parts.Add(N(res.Same) + (res.Same == 1 ? " file is now the real file" : " files are now the real files") + ", with nothing sent");
                    if (res.GotYourName > 0) parts.Add(N(res.GotYourName) + (res.GotYourName == 1 ? " item got" : " items got") + " your name");
                    if (res.CopiedUp > 0) parts.Add(N(res.CopiedUp) + (res.CopiedUp == 1 ? " file was copied up" : " files were copied up"));
                    if (res.Replaced > 0) parts.Add(N(res.Replaced) + (res.Replaced == 1 ? " newer file took" : " newer files took") + " the name");
                    if (res.SetAside > 0) parts.Add(N(res.SetAside) + (res.SetAside == 1 ? " file was" : " files were") + " set aside outside the drive");
                    string msg = "Your copy is in. " + (parts.Count == 0 ? "Everything was the same as the server." : string.Join(", ", parts) + ".");
                    // A nonzero moved count adds the Removed copies note. Otherwise the
                    // untouched-folder hint is added only when a plan exists and nothing is
                    // pending; if neither holds, nothing more is appended.
                    if (res.OldFilesMoved > 0)
                    {
                        msg += " " + N(res.OldFilesMoved) + " of your old files moved to Removed copies, kept for 30 days.";
                    }
                    else if (res.Plan is not null && res.OldFilesMoved == 0 && res.Pending.Count == 0)
                    {
                        msg += " Your old folder was not touched. Use Clean up my old copy once your old sync tool no longer covers it.";
                    }
                    return msg;
                case MyCopyState.Partial:
                    // A Partial result keeps its own message when it has one, and otherwise uses
                    // this fixed text.
                    return string.IsNullOrEmpty(res.Message) ? "Some files are not done yet. What was done stays done. Run it again to finish." : res.Message;
                default:
                    // Stopped, Failed and any other state show the result's message as given.
                    return res.Message;
            }
        }

        // Navigation. ---------------------------------------------------------

        internal void GoNext()
        {
            // The screen is redrawn whether or not the step moved; on a refusal the same step is
            // drawn again with the model's error.
            bool moved = _m.Next();
            Rebuild();
            if (!moved) ShowError(_m.Error);
        }

        internal void GoBack()
        {
            _m.Back();
            Rebuild();
        }

        /// <summary>
        /// Previews the chosen folder before leaving the copy step. With no folder or an empty
        /// path, GoNext lets the model report what is missing. Otherwise the preview runs with
        /// _looking set, its progress goes to ShowLooking, and its result is given to the model
        /// before moving on.
        /// </summary>
        internal async Task LookAndGoNextAsync()
        {
            if (_looking) return;
            if (_m.Folder == null || string.IsNullOrWhiteSpace(_m.OldFolderText))
            {
                GoNext();
                return;
            }
            if (_h.Preview == null) { ShowError("Nothing can be looked at here."); return; }
            int version = ++_lookVersion;
            _looking = true;
            // The redraw shows the "Looking" note and disables Back and Next while the preview
            // runs.
            Rebuild();
            MyCopyPreview preview;
            try
            {
                // CancellationToken.None means nothing on this screen can stop the preview. The
                // await resumes on the window's thread, so the model and controls below are used
                // from that thread.
                preview = await _h.Preview(_m.Folder.FolderId, _m.OldFolderText, new UiProgress(Dispatcher, ShowLooking), CancellationToken.None);
            }
            catch (Exception ex)
            {
                // After a failure, the error is shown after the redraw, because Rebuild would
                // otherwise replace it with the model's error.
                _looking = false;
                Rebuild();
                ShowError("Your folder could not be checked: " + ex.Message);
                return;
            }
            // A preview that a newer one has overtaken is ignored.
            if (version != _lookVersion) return;
            _looking = false;
            _m.ApplyPreview(preview);
            GoNext();
        }

        /// <summary>
        /// Writes a preview report into the note. Phase "P" with Done 1200 and Total 5000 reads "P
        /// (1,200 of 5,000)"; with Total 0 it reads "P...".
        /// </summary>
        private void ShowLooking(MyCopyProgress p)
        {
            if (_copyNote == null) return;
            _copyNote.Text = p.Phase + (p.Total > 0 ? " (" + p.Done.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " of " + p.Total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + ")" : "...");
        }

        /// <summary>
        /// Calls the hook synchronously for the old folder from the current preview. On failure its
        /// message is shown and the step stays put. On success the preview is dropped and a fresh
        /// one is taken, so the guard is worked out again before moving on.
        /// </summary>
        private async Task StopResilioAsync()
        {
            if (_h.StopResilio == null || _m.Preview == null) return;
            MyCopyStopResult res = _h.StopResilio(_m.Preview.OldFolder);
            if (!res.Ok) { ShowError(res.Message); return; }
            // Checked again only after it really stopped.
            _m.ForgetPreview();
            await LookAndGoNextAsync();
        }

        /// <summary>
        /// Like ShowLooking but with no "..." when there is no total, and with the current item on
        /// a second line when there is one, e.g. "P (3 of 10)\nname".
        /// </summary>
        internal static string FormatProgress(MyCopyProgress p)
        {
            string bits = p.Total > 0 ? " (" + p.Done.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " of " + p.Total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + ")" : "";
            string name = string.IsNullOrEmpty(p.Current) ? "" : "\n" + p.Current;
            return p.Phase + bits + name;
        }

        internal void ShowProgress(MyCopyProgress p)
        {
            // The report is kept even when no progress controls exist, so a later BuildWorking can
            // show it.
            _progress = p;
            if (_progressText != null) _progressText.Text = FormatProgress(p);
            if (_bar != null)
            {
                bool determinate = p.Total > 0;
                _bar.IsIndeterminate = !determinate;
                // For example, Done 30 and Total 120 give 25; the clamp keeps a Done above Total
                // at 100.
                if (determinate) _bar.Value = Math.Clamp(100.0 * p.Done / p.Total, 0, 100);
            }
        }

        /// <summary>
        /// Runs the bring-in. A null request from the model means it refused, and the redraw shows
        /// why. Cancellation becomes a Stopped result and any other exception becomes Failed with
        /// its message. The model is completed before the redraw so the result page shows this
        /// outcome; FinishedAction runs last.
        /// </summary>
        private async Task StartAsync()
        {
            if (_h.Run == null) { ShowError("Nothing can be brought in here."); return; }
            MyCopyStartRequest request = _m.Start();
            if (request == null) { Rebuild(); return; }
            _progress = null;
            _cts = new CancellationTokenSource();
            // Redraws into the Working step, which shows "Starting..." since _progress was just
            // cleared.
            Rebuild();
            MyCopyResult outcome;
            try
            {
                outcome = await _h.Run(request, new UiProgress(Dispatcher, ShowProgress), _cts.Token);
            }
            catch (OperationCanceledException)
            {
                outcome = MyCopyResult.Of(MyCopyState.Stopped, "Stopped. What was done stays done, and the rest is picked up the next time.", "");
            }
            catch (Exception ex)
            {
                outcome = MyCopyResult.Of(MyCopyState.Failed, "Your copy could not be brought in: " + ex.Message, "");
            }
            _cts?.Dispose();
            _cts = null;
            _m.Complete(outcome);
            Rebuild();
            FinishedAction?.Invoke(outcome);
        }

        /// <summary>
        /// Passes progress to the window's thread: it calls the display directly when already on
        /// that thread, and otherwise queues it without waiting. Any exception from the display or
        /// the dispatcher is swallowed, so reporting never throws back into the running work.
        /// </summary>
        private sealed class UiProgress : IProgress<MyCopyProgress>
        {
            private readonly System.Windows.Threading.Dispatcher _d;
            private readonly Action<MyCopyProgress> _show;
            public UiProgress(System.Windows.Threading.Dispatcher dispatcher, Action<MyCopyProgress> show) { _d = dispatcher; _show = show; }
            public void Report(MyCopyProgress value)
            {
                try
                {
                    if (_d.CheckAccess()) _show(value);
                    else _d.BeginInvoke(new Action(() => { try { _show(value); } catch { } }));
                }
                catch (Exception) { }
            }
        }
    }
}

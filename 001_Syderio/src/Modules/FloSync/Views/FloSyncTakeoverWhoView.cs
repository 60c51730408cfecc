/*
 * Builds a dialog card that asks who gets a folder and then starts the move through a
 * caller-supplied delegate. Every control writes its answer straight into the shared
 * TakeoverWhoQuestion. Two optional background checks start from the constructor: a name check
 * that fills the names row, and a code check that reveals the build-output question. StartAsync
 * gathers the ticked ids and waits for the code check if it is still unanswered. It then asks the
 * question for a refusal, awaits the delegate and stores Result. After that it either shows the
 * failure message or raises CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views
{
    /// <summary>
    /// The who-view for Move to FloSync: decides who gets the folder,
    /// then takes it over.
    /// </summary>
    public sealed class FloSyncTakeoverWhoView : UserControl
    {
        /// <summary>
        /// The question every control writes its answers into; StartAsync reads them back through
        /// Who.Chosen and StartRefusal.
        /// </summary>
        private readonly TakeoverWhoQuestion _q;
        /// <summary>
        /// Called with the chosen ids each time a start gets past the checks; its outcome becomes
        /// Result.
        /// </summary>
        private readonly Func<IReadOnlyCollection<string>, Task<FolderAddResult>> _start;
        /// <summary>
        /// Names row: shows CheckingNamesText while the name check or a slow start is awaited,
        /// collapsed otherwise.
        /// </summary>
        private readonly TextBlock _names = new TextBlock
        {
            FontSize = 12, Foreground = Frozen("#9CA3AF"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
            Tag = "takeover-who-names",
        };
        /// <summary>
        /// True while the code check or the start delegate is awaited; it blocks a second
        /// StartAsync and stops a late name-check message from overwriting the start's own error.
        /// </summary>
        private bool _starting;
        private readonly FloSyncWhoPanel _panel;
        /// <summary>
        /// Error row; ShowError collapses it on null or empty text, so ErrorText then reads "".
        /// </summary>
        private readonly TextBlock _error = new TextBlock
        {
            FontSize = 12, Foreground = Red, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
            Tag = "takeover-who-error",
        };
        private readonly Button _startButton;
        /// <summary>
        /// Both source radios stay null when the server cannot be the source, which is why
        /// ChooseSource tests them for null.
        /// </summary>
        private readonly RadioButton _fromThisPc;
        private readonly RadioButton _fromServer;
        /// <summary>
        /// Holds only its heading until ShowCode adds the two build radios, so a child count of 1
        /// means they are not added yet.
        /// </summary>
        private readonly StackPanel _codePanel;
        private readonly RadioButton _keepBuildYes;
        private readonly RadioButton _keepBuildNo;
        /// <summary>
        /// Null when the question has no plan line; AcceptPlan tests for that.
        /// </summary>
        private readonly CheckBox _acceptPlan;
        private readonly CheckBox _confirmLarge;

        /// <summary>
        /// Wraps a synchronous start in a completed task, so StartAsync finds IsCompleted true and
        /// never shows the names row for it.
        /// </summary>
        public FloSyncTakeoverWhoView(TakeoverWhoQuestion question,
            Func<IReadOnlyCollection<string>, FolderAddResult> start)
            : this(question, ids => Task.FromResult(start(ids))) { }

        public FloSyncTakeoverWhoView(TakeoverWhoQuestion question,
            Func<IReadOnlyCollection<string>, Task<FolderAddResult>> start)
        {
            _codePanel = new StackPanel { Visibility = Visibility.Collapsed,
                Tag = "takeover-code", Margin = new Thickness(0, 0, 0, 8) };
            _q = question;
            _start = start;
            Width = 520;
            Background = Card;

            var panelStack = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            var stack = panelStack;

            stack.Children.Add(new TextBlock
            {
                Text = "Move “" + question.Name + "” to FloSync",
                FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink,
                Margin = new Thickness(0, 0, 0, 4),
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Who gets this folder?",
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink,
                Margin = new Thickness(0, 0, 0, 6),
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Resilio lets go of this folder on every computer and FloSync " +
                       "takes it over. Nothing moves and nothing is downloaded. Only the " +
                       "computers ticked here keep getting it; a computer that is not " +
                       "ticked stops syncing it, but the copy it already has stays on " +
                       "that computer until it is deleted there. The server and this PC " +
                       "always get it. You can give it back to Resilio afterwards.",
                FontSize = 12, Foreground = Grey, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
            // The source choice appears only when the server can be the source; otherwise no
            // source radios exist.
            if (question.ServerCanBeSource)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "Where do the files come from?",
                    FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink,
                    Margin = new Thickness(0, 0, 0, 4),
                });
                // When this PC cannot be the source, the radio is disabled and its label carries
                // the reason. Example: ThisPcCanBeSource false and ThisPcWhy null gives "The files
                // come from this PC (not possible)".
                var thisPc = new RadioButton
                {
                    Content = "The files come from this PC" + (question.ThisPcCanBeSource
                        ? ""
                        : " (" + (question.ThisPcWhy ?? "not possible") + ")"),
                    IsEnabled = question.ThisPcCanBeSource,
                    IsChecked = !question.FilesFromServer,
                    Foreground = Ink, FontSize = 12.5, GroupName = "takeover-source",
                    Tag = "takeover-source-thispc", Margin = new Thickness(0, 2, 0, 2),
                };
                var server = new RadioButton
                {
                    Content = "The files come from the server" +
                              (string.IsNullOrWhiteSpace(question.ServerName)
                                  ? ""
                                  : " (" + question.ServerName + ")") +
                              ": every computer, this one too, is checked against the " +
                              "server's files",
                    IsChecked = question.FilesFromServer,
                    Foreground = Ink, FontSize = 12.5, GroupName = "takeover-source",
                    Tag = "takeover-source-server", Margin = new Thickness(0, 2, 0, 8),
                };
                // Handlers are attached after IsChecked has been set above, so the starting state
                // does not call ChooseSource.
                thisPc.Checked += (_, _) => ChooseSource(false);
                server.Checked += (_, _) => ChooseSource(true);
                stack.Children.Add(thisPc);
                stack.Children.Add(server);
                _fromThisPc = thisPc;
                _fromServer = server;
            }
            _codePanel.Children.Add(new TextBlock
            {
                Text = "Keep build output (bin, obj, node_modules...) on each computer " +
                       "instead of sending it between computers?",
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
            });
            // The build radios are created here but not placed in any panel; ShowCode adds them
            // only when the code check answers true.
            var keepYes = new RadioButton
            {
                Content = "Yes, keep it on each computer", Foreground = Ink, FontSize = 12.5,
                GroupName = "takeover-build", Tag = "takeover-build-yes",
                Margin = new Thickness(0, 2, 0, 2),
            };
            var keepNo = new RadioButton
            {
                Content = "No, send it like every other file", Foreground = Ink, FontSize = 12.5,
                GroupName = "takeover-build", Tag = "takeover-build-no",
                Margin = new Thickness(0, 2, 0, 2),
            };
            // Each answer is written to the question and also clears the error row.
            keepYes.Checked += (_, _) =>
            {
                _q.KeepBuildOutputLocal = true;
                ShowError(null);
            };
            keepNo.Checked += (_, _) =>
            {
                _q.KeepBuildOutputLocal = false;
                ShowError(null);
            };
            _keepBuildYes = keepYes;
            _keepBuildNo = keepNo;
            stack.Children.Add(_codePanel);
            // A plan line takes precedence over a plan problem, so at most one of the two is
            // shown.
            if (!string.IsNullOrWhiteSpace(question.PlanLine))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = question.PlanLine, FontSize = 12, Foreground = Ink,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2),
                    Tag = "takeover-plan-line",
                });
                var accept = new CheckBox
                {
                    Content = "Use this prepared plan", Foreground = Ink, FontSize = 12.5,
                    Tag = "takeover-plan-accept", Margin = new Thickness(0, 2, 0, 8),
                };
                // Ticking writes straight to the question; the AcceptPlan method additionally
                // requires _q.Plan to be set.
                accept.Checked += (_, _) => _q.AcceptPlan = true;
                accept.Unchecked += (_, _) => _q.AcceptPlan = false;
                _acceptPlan = accept;
                stack.Children.Add(accept);
            }
            else if (!string.IsNullOrWhiteSpace(question.PlanProblem))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = question.PlanProblem, FontSize = 12, Foreground = Grey,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
                    Tag = "takeover-plan-problem",
                });
            }
            // Starts collapsed; StartAsync makes it visible only after a refused skip list.
            var confirm = new CheckBox
            {
                Content = "Yes, stop syncing those files (they stay on each computer, nothing is deleted)",
                Foreground = Ink, FontSize = 12.5, Visibility = Visibility.Collapsed,
                Tag = "takeover-confirm-large", Margin = new Thickness(0, 4, 0, 0),
            };
            confirm.Checked += (_, _) => _q.ConfirmLargeSkip = true;
            confirm.Unchecked += (_, _) => _q.ConfirmLargeSkip = false;
            _confirmLarge = confirm;
            // PreTickLine is read once here, and this text is not updated afterwards.
            var preticks = new TextBlock
            {
                Text = question.PreTickLine(), FontSize = 12, Foreground = Green,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
                Tag = "takeover-who-preticks",
            };
            stack.Children.Add(preticks);
            // The salary hint is passed only for sensitive folders, and whenever the panel invokes
            // its last callback the error row is cleared.
            _panel = new FloSyncWhoPanel(question.Who,
                question.HintOf,
                question.IsSensitive ? "Only tick people who may see salaries and HR files."
                                     : null,
                () => null,
                () => ShowError(null));
            stack.Children.Add(_panel);
            stack.Children.Add(_names);
            stack.Children.Add(_error);
            // The confirm box sits right below the error row that carries the refusal it answers.
            stack.Children.Add(confirm);
            var actions = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0) };
            // Cancel raises CloseRequested without touching Result, so Result stays null after a
            // cancel.
            var cancel = FloSyncView.DarkButton("Cancel", false, 30);
            cancel.Click += (_, _) => CloseRequested?.Invoke();
            actions.Children.Add(cancel);
            _startButton = FloSyncView.DarkButton("Start", true, 30);
            _startButton.Click += (_, _) => Start();
            actions.Children.Add(_startButton);
            stack.Children.Add(actions);
            Content = stack;

            // Both checks run in the background from here; their tasks are kept in NamesCheck and
            // CodeCheck so callers can await them.
            if (question.CheckNames != null) NamesCheck = WatchNamesAsync(question.CheckNames);
            if (question.CheckCode != null) CodeCheck = WatchCodeAsync(question.CheckCode);
        }

        /// <summary>
        /// Null when the question has no code check.
        /// </summary>
        internal Task CodeCheck { get; }

        /// <summary>true while the who-view is asking the build-output question.</summary>
        public bool AsksBuildOutput => _codePanel.Visibility == Visibility.Visible;

        /// <summary>What a click of the build-output answer does.</summary>
        internal void AnswerBuildOutput(bool keepLocal)
        {
            // Setting IsChecked fires the radio's Checked handler, which writes the answer and
            // clears the error. The explicit write below covers a radio that was already checked,
            // for which no Checked event fires.
            if (keepLocal) _keepBuildYes.IsChecked = true;
            else _keepBuildNo.IsChecked = true;
            _q.KeepBuildOutputLocal = keepLocal;
        }

        /// <summary>What a click of the prepared-plan answer does.</summary>
        internal void AcceptPlan(bool accept)
        {
            // Without a plan line only the question is updated. Accepting counts only when a Plan
            // exists, so AcceptPlan(true) with _q.Plan null stores false.
            if (_acceptPlan != null) _acceptPlan.IsChecked = accept;
            _q.AcceptPlan = accept && _q.Plan != null;
        }

        /// <summary>What a click of the large-skip confirm does.</summary>
        internal void ConfirmLargeSkip(bool yes)
        {
            _confirmLarge.IsChecked = yes;
            _q.ConfirmLargeSkip = yes;
        }

        /// <summary>true while the large-skip confirm box is showing.</summary>
        public bool ShowsLargeSkipConfirm => _confirmLarge.Visibility == Visibility.Visible;

        /// <summary>
        /// A failing check counts as no code, so the build-output question stays hidden.
        /// </summary>
        private async Task WatchCodeAsync(Func<Task<bool>> check)
        {
            bool has;
            try { has = await check(); }
            catch { has = false; }
            ShowCode(has);
        }

        private void ShowCode(bool has)
        {
            // Setting HasCode, which StartAsync tests for null, marks the code check as answered.
            _q.HasCode = has;
            // The count guard keeps a second true answer from adding the radios again; WPF rejects
            // adding an element that already has a parent.
            if (has && _codePanel.Children.Count == 1)
            {
                _codePanel.Children.Add(_keepBuildYes);
                _codePanel.Children.Add(_keepBuildNo);
            }
            // A later false answer only hides the panel and leaves any added radios inside it.
            _codePanel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>What the names row shows while a name check is running.</summary>
        public const string CheckingNamesText = "Checking names...";

        /// <summary>The background name check, when the question has one.</summary>
        internal Task NamesCheck { get; }
        /// <summary>The names row's text: empty while no check is running.</summary>
        public string NamesText => _names.Visibility == Visibility.Visible ? _names.Text : "";

        /// <summary>
        /// The row shows while the check runs, and a failing check counts as no message.
        /// </summary>
        private async Task WatchNamesAsync(Func<Task<string>> check)
        {
            _names.Text = CheckingNamesText;
            _names.Visibility = Visibility.Visible;
            string shortened;
            try { shortened = await check(); }
            catch { shortened = null; }
            _names.Visibility = Visibility.Collapsed;
            // A non-null result is shown as an error only when no start is running, so it cannot
            // replace the start's messages.
            if (shortened != null && !_starting) ShowError(shortened);
        }

        public event Action CloseRequested;

        public TakeoverWhoQuestion Question => _q;
        internal FloSyncWhoPanel Panel => _panel;
        public FolderAddResult Result { get; private set; }
        public string ErrorText => _error.Visibility == Visibility.Visible ? _error.Text : "";

        /// <summary>
        /// Discards the task for the button click; callers that need the outcome await StartAsync
        /// instead.
        /// </summary>
        internal void Start()
        {
            _ = StartAsync();
        }

        internal async Task StartAsync()
        {
            // A click while a check or a start is pending is ignored.
            if (_starting) return;
            // Example: nothing ticked gives an empty list, so the error is shown and neither the
            // check nor the delegate is called.
            var ids = _q.Who.Chosen.Select(t => t.Id).ToList();
            if (ids.Count == 0)
            {
                ShowError("Tick at least one place that gets this folder.");
                return;
            }
            // Asks here when the background check has not answered yet.
            if (_q.HasCode == null && _q.CheckCode != null)
            {
                // While the pending code check is awaited, the flag and the disabled button hold
                // off a second click and a late name-check message.
                _starting = true;
                _startButton.IsEnabled = false;
                bool has;
                try { has = await _q.CheckCode(); }
                catch { has = false; }
                // Both are reset here, so a refusal below leaves the button usable.
                _starting = false;
                _startButton.IsEnabled = true;
                ShowCode(has);
            }
            // StartRefusal runs only after HasCode is settled; any non-null text blocks the start
            // and is shown as it is.
            var refusal = _q.StartRefusal();
            if (refusal != null) { ShowError(refusal); return; }
            _starting = true;
            _startButton.IsEnabled = false;
            // Clears any earlier message before the start delegate runs.
            ShowError(null);
            try
            {
                // The names row shows only while the start is really waited for.
                var wait = _start(ids);
                // A task that has already finished, such as one from the synchronous constructor,
                // never shows the row.
                if (!wait.IsCompleted)
                {
                    _names.Text = CheckingNamesText;
                    _names.Visibility = Visibility.Visible;
                }
                Result = await wait;
            }
            catch (Exception ex)
            {
                // An exception from the delegate or from the awaited task becomes a failed Result
                // with its message, so both take the error path below.
                Result = new FolderAddResult(false,
                    "The folder could not be moved: " + ex.Message, null);
            }
            finally
            {
                // Restores the button and hides the names row whether the start succeeded, failed
                // or threw.
                _starting = false;
                _startButton.IsEnabled = true;
                _names.Visibility = Visibility.Collapsed;
            }
            if (!Result.Ok)
            {
                ShowError(Result.Message);
                // The large-skip confirm is only offered when the skip list was refused.
                if (Result.Message.StartsWith(
                    "This skip list would stop ", StringComparison.Ordinal))
                    _confirmLarge.Visibility = Visibility.Visible;
                return;
            }
            // On success the view asks to close, and Result keeps the outcome for the caller.
            CloseRequested?.Invoke();
        }

        private void ShowError(string text)
        {
            // Passing null or "" hides the row, which is how every ShowError(null) call clears it.
            _error.Text = text ?? "";
            _error.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        // Brushes are frozen: shared by every row, never changed.
        private static Brush Frozen(string hex)
        {
            // ColorConverter parses the hex text into a Color.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush cannot be modified, so a single static instance can be shared by
            // every view.
            b.Freeze();
            return b;
        }
        /// <summary>
        /// Static fields are initialised before any instance field initialiser runs, so _error's
        /// use of Red finds a ready brush.
        /// </summary>
        private static readonly Brush Card = Frozen("#1E1E2E");
        private static readonly Brush Ink = Frozen("#FFFFFF");
        private static readonly Brush Grey = Frozen("#9CA3AF");
        private static readonly Brush Red = Frozen("#F87171");
        private static readonly Brush Green = Frozen("#34D399");

        internal void ChooseSource(bool fromServer)
        {
            // If the question does not accept the change, the method returns at once and leaves
            // the radios, the panel and the error row as they are.
            if (!_q.SetFilesFromServer(fromServer)) return;
            // Comparing before setting matters because setting IsChecked fires Checked and calls
            // ChooseSource again; the comparison ends that second round without another change.
            if (_fromServer != null && _fromServer.IsChecked != fromServer)
                _fromServer.IsChecked = fromServer;
            if (_fromThisPc != null && _fromThisPc.IsChecked != !fromServer)
                _fromThisPc.IsChecked = !fromServer;
            // The who panel is refreshed after each accepted change of source, then the error row
            // is cleared.
            _panel?.Refresh();
            ShowError(null);
        }
    }
}

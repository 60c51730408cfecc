/*
 * Builds a WPF card that asks for an external share link to one path and then lets the user copy
 * it, change its expiry, password and folder uploads, or stop it. Every call to the service goes
 * through ShareSession, and the card draws itself again from scratch after each step, using the
 * session's state plus a few editor flags and drafts kept in fields. Begin starts the first call,
 * and Change starts every later one. Unless RunInline is set, both run the call on a background
 * task and return to the screen thread through the Dispatcher. _busy blocks overlapping changes
 * and disables controls while a call runs. The constructor only draws; the host must call Begin to
 * start.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// The panel that makes an external share link for one file or folder. The user makes the link,
/// reads it back, copies it and closes; expiry, password and folder uploads can be changed here,
/// and the link can be stopped.
///
/// This class only shows things and says what was asked. ShareSession is what asks the service
/// and keeps the answer.
public sealed class ShareCardView : UserControl
{
    // Colours of the card.
    private static readonly Brush Bg = Frozen("#1E1E2E");
    /// <summary>
    /// Each brush is made and frozen once and then shared by every card, so none of them can be
    /// changed afterwards and any thread may read them.
    /// </summary>
    private static readonly Brush Panel = Frozen("#2A2A3E");
    private static readonly Brush Input = Frozen("#3A3A5E");
    private static readonly Brush Line = Frozen("#4B4B66");
    private static readonly Brush Text = Frozen("#FFFFFF");
    private static readonly Brush Grey = Frozen("#9CA3AF");
    private static readonly Brush Dim = Frozen("#6B7280");
    private static readonly Brush Purple = Frozen("#7C3AED");
    private static readonly Brush PurpleText = Frozen("#C4B5FD");
    private static readonly Brush PurpleSoft = Frozen("#3B2F6B");
    private static readonly Brush Green = Frozen("#34D399");
    private static readonly Brush Red = Frozen("#F87171");
    private static readonly Brush Amber = Frozen("#FBBF24");
    private static readonly Brush FolderFill = Frozen("#F6C85F");
    private static readonly Brush FolderLine = Frozen("#DDA52C");

    private readonly IShareContext _ctx;
    private readonly ShareSession _session;
    private readonly StackPanel _body;
    /// <summary>
    /// Set while the first call or a change is running. Change ignores new requests while it is
    /// set, and Render disables chips, checkboxes and buttons while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Empty means no copy status line is drawn. _copyOk picks green or amber for the line.
    /// </summary>
    private string _copyStatus = "";
    private bool _copyOk;
    /// <summary>
    /// Message from the last failed change, drawn in red. It is cleared when a change starts and
    /// when the password editor opens or is cancelled.
    /// </summary>
    private string _problem = "";
    /// <summary>
    /// Render rebuilds the password TextBox each time, so the typed text lives in _passwordDraft
    /// and is written back into the new box.
    /// </summary>
    private bool _passwordEditor;
    private string _passwordDraft = "";
    /// <summary>
    /// Same pattern for the date picker: _dateEditor says whether the picker row is drawn, and
    /// _dateDraft holds the picked day across redraws, null when none is picked.
    /// </summary>
    private bool _dateEditor;
    private DateTime? _dateDraft;
    private bool _closed;          // the user closed the card while a call was still running

    public ShareCardView(IShareContext ctx, string fullPath)
    {
        // A null context throws before any session is made.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _session = new ShareSession(ctx, fullPath);
        _body = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
        Background = Bg;
        Content = _body;
        // The first draw comes before Begin. For a state the switch does not name, it falls to the
        // default branch and shows "Making the link...".
        Render();
    }

    /// Fires when the user presses Done/Close.
    public event Action? Done;

    /// When true, every call runs on the calling thread instead of a background one, so a test
    /// can rely on the order of things.
    internal bool RunInline { get; set; }

    /// Seam for tests: replaces writing the clipboard, which needs a Windows desktop.
    internal Func<string, bool>? CopyOverride { get; set; }

    /// Seam for tests: replaces the stop question ("Stop sharing? ..."), which is otherwise a real
    /// Windows dialog. Receives the question text; returns whether the user agreed.
    internal Func<string, bool>? ConfirmStopOverride { get; set; }

    /// <summary>
    /// These read-only views let a test check state and the shown texts without walking the visual
    /// tree.
    /// </summary>
    internal ShareSession Session => _session;
    internal string CopyStatus => _copyStatus;
    internal string Problem => _problem;

    // ----------------------------------------------------------------- starting and reading back

    /// Ask the service for the link. The card shows "Making the link..." until the answer comes
    /// back.
    public void Begin()
    {
        // Raised before drawing so the controls drawn now are disabled. AfterStart clears it
        // again.
        _busy = true;
        Render();
        if (RunInline)
        {
            _session.Start();
            AfterStart();
            return;
        }

        // ContinueWith runs however Start ended, so AfterStart always runs and clears _busy. It is
        // posted to the Dispatcher because it changes controls.
        Task.Run(() => _session.Start()).ContinueWith(_ => Dispatcher.BeginInvoke((Action)AfterStart));
    }

    private void AfterStart()
    {
        // Cleared even when the card was closed, so a reused instance would not stay stuck in
        // busy.
        _busy = false;

        // The user closed the card while the call was still running. The link is still made.
        // Nobody is looking at this card any more, so the link is not copied; it is only logged.
        if (_closed)
        {
            // A refused or failed start after closing leaves no log line; only a made link is
            // logged.
            if (_session.State == ShareCardState.Ready)
            {
                _ctx.Log("[Share] the link was made after its card was closed. It shows in Shared links.");
            }

            return;
        }

        // The copy happens once, right after the link is made, and only when there is a URL.
        // CopyLink draws once and Render draws again.
        if (_session.State == ShareCardState.Ready && _session.LinkUrl != null)
        {
            CopyLink();
        }

        Render();
    }

    /// The user closed the card. A started link is left alone.
    internal void MarkClosed() => _closed = true;

    /// <summary>
    /// Used both automatically after Begin and by the Copy link button. Without a URL it returns
    /// and leaves the old status unchanged.
    /// </summary>
    internal void CopyLink()
    {
        var url = _session.LinkUrl;
        if (url == null)
        {
            return;
        }

        _copyOk = TryCopy(url);
        _copyStatus = _copyOk
            ? "Copied. Paste the link into a mail or a message."
            : "The link is made, but it could not be copied. Click Copy link to try again.";
        Render();
    }

    private bool TryCopy(string text)
    {
        if (CopyOverride != null)
        {
            // An exception from the test seam counts as a failed copy, just as on the real
            // clipboard.
            try { return CopyOverride(text); }
            catch { return false; }
        }

        // Clipboard.SetText can throw when another program is holding the clipboard at that moment.
        // A couple of retries cover the short-lived cases; after that it counts as a failure.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch
            {
                // Sleeps on the calling thread, which is the screen thread when called from a
                // click. With the clipboard held the whole time, six attempts give six 60 ms
                // sleeps, about 360 ms, before false.
                System.Threading.Thread.Sleep(60);
            }
        }

        return false;
    }

    // ----------------------------------------------------------------------------------- changes

    /// One place that runs every change of the link (expiry, password, uploads, stop): ask the
    /// service, then show what it says. Unless RunInline is set, the call runs on a background
    /// thread and the answer is shown on the screen thread.
    private void Change(Func<string> change, Action? after = null)
    {
        // A request made while another call runs is dropped, not queued.
        if (_busy)
        {
            return;
        }

        _busy = true;
        // Clearing the old problem and drawing before the call starts shows the disabled controls
        // at once.
        _problem = "";
        Render();

        if (RunInline)
        {
            var failure = Safe(change);
            _busy = false;
            _problem = failure ?? "";
            if (failure == null)
            {
                // The follow-up step runs only on success. A failed change therefore keeps its
                // editor open with the draft, so the user can retry.
                after?.Invoke();
            }

            Render();
            return;
        }

        // Safe catches exceptions from the change, so t.Result is either null or the text to show.
        Task.Run(() => Safe(change)).ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
        {
            _busy = false;
            _problem = t.Result ?? "";
            if (t.Result == null)
            {
                after?.Invoke();
            }

            Render();
        })));
    }

    /// <summary>
    /// Returns whatever the change returns, and callers read null as success and any other string
    /// as the problem to show. An exception is logged by its type name only and replaced by one
    /// fixed message.
    /// </summary>
    private string? Safe(Func<string> change)
    {
        try
        {
            return change();
        }
        catch (Exception ex)
        {
            _ctx.Log($"[Share] a change of the link failed: {ex.GetType().Name}");
            return "The change could not be saved. Try again.";
        }
    }

    /// <summary>
    /// All three expiry choices close the date editor, but only after the service accepts the
    /// change.
    /// </summary>
    internal void ChooseDays(int days) => Change(() => _session.SetExpiry(ShareExpiryChoice.InDays(days)),
        after: () => _dateEditor = false);

    internal void ChooseNoEnd() => Change(() => _session.SetExpiry(ShareExpiryChoice.Never),
        after: () => _dateEditor = false);

    internal void ChooseDate(DateTime localDate) => Change(() => _session.SetExpiry(ShareExpiryChoice.OnDate(localDate)),
        after: () => _dateEditor = false);

    /// <summary>
    /// Fills the box with a fresh suggestion each time it opens, which replaces any earlier draft.
    /// No service call is made until Use this password is pressed.
    /// </summary>
    internal void OpenPasswordEditor()
    {
        _passwordEditor = true;
        _passwordDraft = SharePassword.Suggest();
        _problem = "";
        Render();
    }

    /// <summary>
    /// The draft is passed as typed. If SetPassword returns a message or throws, the editor stays
    /// open with the text kept.
    /// </summary>
    internal void UsePassword(string password) => Change(() => _session.SetPassword(password),
        after: () => _passwordEditor = false);

    /// <summary>
    /// No follow-up step: the password lines come from the session on the next draw.
    /// </summary>
    internal void RemovePassword() => Change(() => _session.RemovePassword());

    internal void SetUploads(bool on) => Change(() => _session.SetUploads(on));

    /// The user pressed Stop. Ask first, and stop only if they agree. Returns whether the user
    /// agreed and the stop was started.
    internal bool StopWithQuestion()
    {
        // The question text comes from the session, so it can name the item being stopped.
        var question = _session.StopQuestion();
        bool agreed;

        if (ConfirmStopOverride != null)
        {
            // The test seam decides alone; no dialog and no host check are used.
            agreed = ConfirmStopOverride(question);
        }
        else if (!FloSyncViewHost.SafeCanShowDialogs())
        {
            // There is no running app to own the dialog, so the question is not put to the user
            // and nothing is stopped.
            _ctx.Log("[Share] the stop question was not shown (no running Syderio app).");
            // Returns before Change, so the link keeps working and nothing on the card changes.
            return false;
        }
        else
        {
            agreed = FloSyncDeleteDialogs.ConfirmDanger(Window.GetWindow(this),
                title: "Stop sharing",
                question: question,
                confirmText: "Stop sharing",
                warning: "Anyone who opens the link after this sees that it is not available.");
        }

        if (!agreed)
        {
            return false;
        }

        // Goes through Change like the other edits, so the busy guard, the problem line and the
        // redraw apply to stopping too.
        Change(() => _session.Stop());
        return true;
    }

    // ----------------------------------------------------------------------------------- drawing

    private void Render()
    {
        // Every draw empties the panel and builds all elements again. Anything not held in a
        // field, such as focus or the caret, is lost at each draw.
        _body.Children.Clear();
        _body.Children.Add(new TextBlock
        {
            Text = "Share external with FloDrive", Foreground = Text,
            FontSize = 17, FontWeight = FontWeights.SemiBold,
            Tag = "share-title"
        });

        _body.Children.Add(ItemHeader());

        // While busy in the Working state only the title, the item and the note are drawn, with no
        // buttons.
        if (_busy && _session.State == ShareCardState.Working)
        {
            _body.Children.Add(Note("Making the link...", Grey, "share-working"));
            return;
        }

        // The order of cases does not matter in C#. Any state not named here, including Working
        // without _busy, draws the waiting note, and only Ready goes on to draw the full card.
        switch (_session.State)
        {
            case ShareCardState.Refused:
                // Message may be null; Callout then shows an empty line of text.
                _body.Children.Add(Callout(_session.Message, null, Amber, "share-refused"));
                _body.Children.Add(Buttons(close: true));
                return;

            case ShareCardState.NotSetUp:
                _body.Children.Add(Callout("Your main PC / server is not set up for sharing yet",
                    "The link is served by the company's main PC (the server). Once it is set up for sharing, try again. Nothing was shared.",
                    Amber, "share-not-set-up"));
                _body.Children.Add(Buttons(close: true));
                return;

            case ShareCardState.Failed:
                _body.Children.Add(Callout(_session.Message, null, Red, "share-failed"));
                // Failed is the only end state that offers Try again, which calls Begin once more.
                _body.Children.Add(Buttons(close: true, tryAgain: true));
                return;

            case ShareCardState.Stopped:
                _body.Children.Add(Callout("Sharing stopped. The link no longer works.",
                    "Your files are not touched. Share it again to make a new link.", Grey, "share-stopped"));
                _body.Children.Add(Buttons(close: true));
                return;

            default:
                _body.Children.Add(Note("Making the link...", Grey, "share-working"));
                return;

            case ShareCardState.Ready:
                break;
        }

        // ------------------------------------------------------------ read back and copy

        _body.Children.Add(Label("LINK"));
        // The URL box takes the remaining width and the button takes only what it needs.
        var linkRow = new Grid();
        linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Read-only so the user can select the URL but not edit it.
        var linkBox = new TextBox
        {
            Text = _session.LinkUrl ?? "",
            IsReadOnly = true,
            Background = Input,
            Foreground = Text,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 5, 8, 5),
            FontSize = 12.5,
            VerticalContentAlignment = VerticalAlignment.Center,
            Tag = "share-link"
        };
        linkRow.Children.Add(linkBox);

        var copy = FloSyncAccessView.BuildButton("Copy link", 12, new Thickness(8, 0, 0, 0), double.NaN, 30,
            accent: true);
        copy.Tag = "share-copy";
        copy.Click += (_, _) => CopyLink();
        Grid.SetColumn(copy, 1);
        linkRow.Children.Add(copy);

        _body.Children.Add(linkRow);

        // The status line appears only after a copy has been tried.
        if (_copyStatus.Length > 0)
        {
            _body.Children.Add(Note(_copyStatus, _copyOk ? Green : Amber, "share-copy-status"));
        }

        // ----------------------------------------------------------------------- expiry

        _body.Children.Add(Label("EXPIRES"));
        _body.Children.Add(ExpiryChips());

        if (_dateEditor)
        {
            _body.Children.Add(DateEditor());
        }

        // A null Link passes a null expiry, and ShareText decides the wording for that case.
        _body.Children.Add(Note(ShareText.ExpiryLine(_session.Link?.ExpiresUtc, _ctx.UtcNow), Grey,
            "share-expiry-line"));

        // --------------------------------------------------------------------- password

        _body.Children.Add(Label("PASSWORD"));
        _body.Children.Add(PasswordPart());

        // ----------------------------------------------------------------------- uploads

        if (_session.IsFolder)
        {
            _body.Children.Add(Label("UPLOADS"));
            // IsChecked is read from the link on every draw, false when there is no link, so after
            // a change the box shows what the session holds, not the click itself.
            var uploads = new CheckBox
            {
                Content = new TextBlock { Text = "Let them add files to this folder", Foreground = Text, FontSize = 12.5 },
                IsChecked = _session.Link?.AllowUpload ?? false,
                IsEnabled = !_busy,
                Tag = "share-uploads",
                Margin = new Thickness(0, 2, 0, 0)
            };
            // Click fires after the box has toggled, so IsChecked already holds the value the user
            // wants.
            uploads.Click += (_, _) => SetUploads(uploads.IsChecked == true);
            _body.Children.Add(uploads);
            _body.Children.Add(Note(
                "Their files are checked for viruses first, then put in a new folder named " +
                "\"Received <date> from <name>\" inside this folder. Nothing in the folder is ever replaced.",
                Dim, "share-uploads-line"));
        }
        else
        {
            _body.Children.Add(Note("A file link gives this one file only. The other files in the folder are not shared.",
                Dim, "share-file-line"));
        }

        if (_problem.Length > 0)
        {
            _body.Children.Add(Note(_problem, Red, "share-problem"));
        }

        // On the Ready screen the main button says Done, and Stop sharing is offered beside it.
        _body.Children.Add(Buttons(close: false, stop: true));
    }

    private UIElement ItemHeader()
    {
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 4), Tag = "share-item" };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement icon;
        // Once the session's check has succeeded, its IsFolder decides the icon. Before that, or
        // when the check failed (a null Check counts as not ok), the disk is asked directly.
        if (!(_session.Check?.Ok == true ? _session.IsFolder : SafeIsFolder()))
        {
            icon = FileGlyph();
        }
        else
        {
            icon = new System.Windows.Shapes.Path
            {
                Data = FloSyncAccessView.FolderGeometry, Width = 20, Height = 16,
                Stretch = Stretch.Uniform, StrokeThickness = 0.8,
                Fill = FolderFill, Stroke = FolderLine
            };
        }

        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 3, 0, 0);
        grid.Children.Add(icon);

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = _session.DisplayName, Foreground = Text, FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, Tag = "share-name"
        });
        text.Children.Add(new TextBlock
        {
            Text = _session.FullPath, Foreground = Grey, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Tag = "share-path"
        });

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    private bool SafeIsFolder()
    {
        // Any exception counts as "not a folder", so the file icon is drawn.
        try { return System.IO.Directory.Exists(_session.FullPath); }
        catch { return false; }
    }

    /// A document icon for a single shared file. The plain FolderGeometry reads as a folder.
    private static FrameworkElement FileGlyph()
    {
        var canvas = new Canvas { Width = 15, Height = 19 };
        // An outline with a cut top-right corner, plus a second open subpath for the folded flap.
        var body = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M0.5,0.5 L10,0.5 L14.5,5 L14.5,18.5 L0.5,18.5 Z M10,0.5 L10,5 L14.5,5"),
            Stroke = Grey, StrokeThickness = 1, Fill = Panel
        };
        canvas.Children.Add(body);
        return canvas;
    }

    private UIElement ExpiryChips()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2), Tag = "share-expiry" };
        var current = _session.Expiry;
        // The date chip looks chosen either when a date is set or when the editor is open. Day
        // chips and the No end date chip all look unchosen while the editor is open.
        var dateChosen = current?.LocalDate != null || _dateEditor;

        foreach (var days in _session.AllowedDayChoices())
        {
            var chosen = current?.Days == days && !_dateEditor;
            var d = days;
            // For example, a choice of 7 gives the text "7 days" and the tag "share-days:7", and a
            // choice of 1 gives "1 day".
            row.Children.Add(Chip(days == 1 ? "1 day" : days + " days", chosen, "share-days:" + d,
                () => ChooseDays(d)));
        }

        // Formatted with the invariant culture, so the month name does not depend on the user's
        // language. While the editor is open the chip reads "A date...".
        var dateText = current?.LocalDate != null && !_dateEditor
            ? current.LocalDate.Value.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : "A date...";
        row.Children.Add(Chip(dateText, dateChosen, "share-date", () =>
        {
            // Each press toggles the editor and resets the draft: to the current date if there is
            // one, otherwise to today plus the default new-link days. No service call is made.
            _dateEditor = !_dateEditor;
            _dateDraft = current?.LocalDate
                         ?? DateTime.Today.AddDays(_session.Settings.NewLinkDays());
            Render();
        }));

        // Offered only when the session allows links with no end.
        if (_session.CanOfferNoEndDate)
        {
            row.Children.Add(Chip("No end date", current?.NoEnd == true && !_dateEditor, "share-no-end",
                ChooseNoEnd));
        }

        return row;
    }

    private UIElement DateEditor()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 2), Tag = "share-date-editor" };

        var now = _ctx.UtcNow;
        // The earliest day the picker offers is tomorrow in local time, worked out from the
        // context clock.
        var picker = new DatePicker
        {
            SelectedDate = _dateDraft,
            DisplayDateStart = now.ToLocalTime().Date.AddDays(1),
            Width = 150,
            FontSize = 12.5,
            Tag = "share-date-picker"
        };

        // With a latest end, the last day offered is one day before the local day of that end. For
        // example, an end falling on local day N makes day N-1 the last choice.
        var latestEnd = _session.LatestEndUtc(now);
        if (latestEnd != null)
        {
            picker.DisplayDateEnd = latestEnd.Value.ToLocalTime().Date.AddDays(-1);
        }

        // Keeps the pick in a field, so the next draw passes it back to the new picker.
        picker.SelectedDateChanged += (_, _) => _dateDraft = picker.SelectedDate;
        row.Children.Add(picker);

        var use = FloSyncAccessView.BuildButton("Use this date", 12, new Thickness(8, 0, 0, 0), double.NaN, 28, accent: true);
        use.Tag = "share-date-use";
        // With nothing picked, the button does nothing.
        use.Click += (_, _) => { if (_dateDraft is { } d) ChooseDate(d); };
        row.Children.Add(use);

        return row;
    }

    private UIElement PasswordPart()
    {
        var part = new StackPanel { Tag = "share-password" };
        var link = _session.Link;
        var shown = _session.ShownPassword;

        // A password shown once takes priority, then the has-password note, then the no-password
        // warning.
        if (shown != null)
        {
            part.Children.Add(Note("The password is " + shown + ". It is shown only now. Send it separately from the link, for example by phone.",
                PurpleText, "share-password-shown"));
        }
        else if (link?.HasPassword == true)
        {
            part.Children.Add(Note("This link has a password.", Grey, "share-password-on"));
        }
        else
        {
            part.Children.Add(Note("No password. Anyone who has the link can open it.", Grey, "share-password-off"));
        }

        if (_passwordEditor)
        {
            var box = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var field = new TextBox
            {
                Text = _passwordDraft,
                Width = 200,
                Background = Input,
                Foreground = Text,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 13,
                CaretBrush = Text,
                MaxLength = 100,
                Tag = "share-password-box"
            };
            field.TextChanged += (_, _) => _passwordDraft = field.Text;
            box.Children.Add(field);

            var use = FloSyncAccessView.BuildButton("Use this password", 12, new Thickness(8, 0, 0, 0), double.NaN, 28, accent: true);
            use.Tag = "share-password-use";
            // Uses the field value rather than reading the box, so a redraw in between loses
            // nothing.
            use.Click += (_, _) => UsePassword(_passwordDraft);
            box.Children.Add(use);

            var cancel = FloSyncAccessView.BuildButton("Cancel", 12, new Thickness(6, 0, 0, 0), double.NaN, 28);
            // Closes the editor without a service call and drops any problem message.
            cancel.Click += (_, _) => { _passwordEditor = false; _problem = ""; Render(); };
            box.Children.Add(cancel);

            part.Children.Add(box);
            // The minimum length appears only in this hint; this view does not check it.
            part.Children.Add(Note("This is a suggested password. You can type your own instead (at least " +
                                   6 + " characters).", Dim, "share-password-hint"));
        }
        else
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // The label follows whether the link already has a password.
            var set = FloSyncAccessView.BuildButton(link?.HasPassword == true ? "Change..." : "Set...", 12, new Thickness(0), double.NaN, 28);
            set.Tag = "share-password-set";
            set.IsEnabled = !_busy;
            set.Click += (_, _) => OpenPasswordEditor();
            row.Children.Add(set);

            // The company can require a password on every link. Then the card offers no Remove.
            if (link?.HasPassword == true && !_session.Settings.PasswordRequired)
            {
                var remove = FloSyncAccessView.BuildButton("Remove", 12, new Thickness(6, 0, 0, 0), double.NaN, 28);
                remove.Tag = "share-password-remove";
                remove.IsEnabled = !_busy;
                remove.Click += (_, _) => RemovePassword();
                row.Children.Add(remove);
            }

            part.Children.Add(row);

            // This note appears whenever the setting is on, even if the link has no password yet.
            if (_session.Settings.PasswordRequired)
            {
                part.Children.Add(Note("Your company asks for a password on every link.", Dim,
                    "share-password-required"));
            }
        }

        return part;
    }

    /// Done (or Close on a screen that only said no). A made link can also be stopped from here.
    /// On a screen that reported a failure, the user also gets Try again.
    private UIElement Buttons(bool close, bool stop = false, bool tryAgain = false)
    {
        // Stop or Try again goes in the left column, a stretching middle column pushes Done to the
        // right, and Done sits in column 2.
        var row = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (stop)
        {
            var stopButton = FloSyncAccessView.BuildButton("Stop sharing", 12.5, new Thickness(0), double.NaN, 32);
            stopButton.Tag = "share-stop";
            // Turns only the text red. If BuildButton returns other content, the colour stays as
            // it is.
            if (stopButton.Content is TextBlock label)
            {
                label.Foreground = Red;
            }

            stopButton.IsEnabled = !_busy;
            // The result of StopWithQuestion is not used here; the redraw from Change shows the
            // outcome.
            stopButton.Click += (_, _) => StopWithQuestion();
            row.Children.Add(stopButton);
        }

        if (tryAgain)
        {
            var again = FloSyncAccessView.BuildButton("Try again", 12.5, new Thickness(0), double.NaN, 32);
            again.Tag = "share-try-again";
            again.Click += (_, _) => Begin();
            row.Children.Add(again);
        }

        // Done, unless the card itself could not produce a link, in which case there is nothing
        // to confirm any more and the button asks the user to close it instead.
        var done = FloSyncAccessView.BuildButton(close ? "Close" : "Done", 12.5, new Thickness(0), 96, 32,
            accent: true);
        done.Tag = "share-done";
        // Disabled only while a change runs on a made link. On the end screens it stays enabled
        // even during Try again, so the user can still leave.
        done.IsEnabled = !_busy || _session.State != ShareCardState.Ready;
        // Only raises the event. Marking the card closed is a separate call, MarkClosed.
        done.Click += (_, _) => Done?.Invoke();
        Grid.SetColumn(done, 2);
        row.Children.Add(done);

        return row;
    }

    private Button Chip(string text, bool on, string tag, Action click)
    {
        // on goes to BuildButton in the slot where other calls pass accent, so the chosen chip is
        // drawn as the accent button.
        var button = FloSyncAccessView.BuildButton(text, 12, new Thickness(0, 0, 6, 6), double.NaN, 28, on);
        button.Tag = tag;
        button.IsEnabled = !_busy;
        button.Click += (_, _) => click();
        return button;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text, Foreground = Grey, FontSize = 11, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 14, 0, 5)
    };

    private static TextBlock Note(string text, Brush color, string tag) => new()
    {
        Text = text, Foreground = color, FontSize = 12, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0), Tag = tag
    };

    /// <summary>
    /// A 3 px left border in the accent colour marks the kind of message. The second, grey line is
    /// added only when more is not empty.
    /// </summary>
    private static Border Callout(string? text, string? more, Brush accent, string tag)
    {
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = text, Foreground = Text, FontSize = 13, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Tag = tag + "-text"
        });

        if (!string.IsNullOrEmpty(more))
        {
            inner.Children.Add(new TextBlock
            {
                Text = more, Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        return new Border
        {
            Background = Panel,
            BorderBrush = accent,
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 12, 0, 0),
            Tag = tag,
            Child = inner
        };
    }

    /// <summary>
    /// ConvertFromString throws on text it cannot read, and the class only calls this from its
    /// static fields.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfClipboard = System.Windows.Clipboard;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;
using Forms = System.Windows.Forms;
using Syderio.Modules.FloSync.Services;
using IOPath = System.IO.Path;

namespace Syderio.Modules.FloSync.Views;

public sealed partial class FloSyncView : UserControl
{
    /// <summary>The recent-history lines a popup shows for a file or folder already in the tree: the
    /// same read the page's own block uses, so the popup and the page cannot disagree about what
    /// happened to a copy. It is read without asking the server, so it never makes a popup wait.
    /// Latest first, at most <see cref="PopupHistoryLines"/>.</summary>
    internal IReadOnlyList<FloSyncHistoryEntry> HistoryOf(
        string targetId, AccessTargetKind? kind) =>
        FloSyncHistory.ForTarget(HistoryFresh(), targetId,
            kind is null).Take(PopupHistoryLines).ToList();

    /// <summary>
    /// This builds the change-history card, with an empty-state line when nothing has been
    /// recorded.
    /// </summary>
    private UIElement BuildHistory()
    {
        var box = new StackPanel
        {
            Margin = new Thickness(14, 10, 14, 10),
            Tag = "change-history",
        };
        // At most the 30 latest entries are shown on the page.
        var entries = HistoryNow().Take(30).ToList();
        if (entries.Count == 0)
        {
            box.Children.Add(new TextBlock
            {
                Text = "No changes have been recorded yet.",
                Foreground = DGrey,
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 2),
            });
        }
        // One clock reading for every line, so the relative times in one build agree with each
        // other.
        var now = DateTime.UtcNow;
        foreach (var entry in entries)
        {
            box.Children.Add(new TextBlock
            {
                Text = FloSyncHistory.Line(entry, withTarget: true, nowUtc: now),
                Foreground = DText,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3),
                ToolTip = FloSyncHistory.Details(entry),
                Tag = "history-line",
            });
        }
        return CardBox(box, new Thickness(0, 0, 0, 14));
    }

    /// <summary>The history lines the page shows now, for the test to read once they are built.</summary>
    internal IReadOnlyList<string> PageHistoryTexts =>
        LogicalDescendants(_restHost).OfType<TextBlock>()
            .Where(t => Equals(t.Tag, "history-line"))
            .Select(t => t.Text).ToList();

    private UIElement BuildFooter(FloSyncSnapshot? s)
    {
        var panel = new StackPanel();
        // The tray settings are left out of the server's own window.
        if (!_serverWindow)
        {
            panel.Children.Add(BuildTraySettings());
        }
        panel.Children.Add(BuildOnDemandSettings(s));
        if (!string.IsNullOrEmpty(s?.Warning))
        {
            panel.Children.Add(new TextBlock
            {
                Text = s!.Warning,
                Foreground = RedSoft,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 10, 0, 0),
            });
        }
        return panel;
    }

    /// <summary>The listing the next build shows, so a test can say what a given outcome looks like
    /// without writing the file.</summary>
    internal Func<DeletedBoxListing>? DeletedBoxOverride { get; set; }

    /// <summary>What the Restore button does, so a test can stand a result up without a server. Null asks the source.</summary>
    internal Func<string, string?>? RestoreOverride { get; set; }

    /// <summary>The list the page shows of what it asked for, for a test: what was asked of the
    /// server, what the server made of each ask, and what was kept in the meantime. Null makes the
    /// page read the exchange itself.</summary>
    internal Func<(IReadOnlyList<(DeleteEverywhereRequest Request,
        DeleteEverywhereResult? Result)> Asks,
        IReadOnlyList<TombstoneKept> Kept)>? DeleteEverywhereStatusOverride { get; set; }

    /// <summary>
    /// The override wins over the source. With neither, the listing is Missing.
    /// </summary>
    private DeletedBoxListing BoxNow()
    {
        if (DeletedBoxOverride != null)
        {
            return DeletedBoxOverride();
        }
        if (_source == null)
        {
            return DeletedBoxListing.Missing;
        }
        // Read from the team's file, on the page's own clock, so the page being open does not read
        // it every frame. A restore shows through once the server has done it, which is soon enough.
        if (DateTime.UtcNow - _boxReadUtc > BoxEvery || DateTime.UtcNow < _boxReadUtc)
        {
            // If either read throws, the previous listing and waiting set stay in place. The read
            // time still moves on below, so a failing source is tried again only after the
            // interval and not on every build.
            try
            {
                _boxListing = _source.DeletedFolders();
                _boxWaiting = _source.RestoresWaiting();
            }
            catch
            {
            }
            _boxReadUtc = DateTime.UtcNow;
        }
        return _boxListing;
    }

    private int BoxKeepDays()
    {
        try
        {
            return BoxNow().KeepDays;
        }
        catch (Exception)
        {
            // If the box read throws, 90 days is used.
            return 90;
        }
    }

    /// <summary>
    /// This builds the deleted-folders card. It shows the keep setting, one row per folder with its
    /// Restore button, problems, unrecorded items, the latest result, delete-everywhere asks, and
    /// the page's own message.
    /// </summary>
    private UIElement BuildDeletedFolders()
    {
        var box = BoxNow();
        // The same single reading is used for every row's days-left and for the one-hour limit on
        // results.
        var now = DateTime.UtcNow;
        var panel = new StackPanel
        {
            Margin = new Thickness(14, 10, 14, 10),
            Tag = "deleted-folders",
        };
        var keepRow = new StackPanel { Orientation = WpfOrientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Tag = "deleted-keep" };
        keepRow.Children.Add(new TextBlock
        {
            Text = "Keep deleted folders for",
            Foreground = DGrey, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        });
        var days = new System.Windows.Controls.TextBox
        {
            Text = box.KeepDays.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Width = 56, Margin = new Thickness(8, 0, 8, 0), Tag = "deleted-keep-days",
            Background = DInput, Foreground = DText, BorderBrush = DLine,
            CaretBrush = DText, VerticalContentAlignment = VerticalAlignment.Center,
        };
        keepRow.Children.Add(days);
        keepRow.Children.Add(new TextBlock
        {
            Text = "days", Foreground = DGrey, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        });
        var saveKeep = DarkButton("Save", false, 26);
        saveKeep.Tag = "deleted-keep-save";
        saveKeep.Margin = new Thickness(10, 0, 0, 0);
        // The current value is captured when the page is built. A Save compares against what was
        // shown, even if the box has been read again since.
        saveKeep.Click += (_, _) => SaveKeepDays(days.Text, box.KeepDays);
        keepRow.Children.Add(saveKeep);
        panel.Children.Add(keepRow);

        // An unreadable box says so instead of "No deleted folders", so a failed read is not taken
        // for an empty one.
        if (box.Status == DeletedBoxListingStatus.Unreadable)
        {
            panel.Children.Add(Line(
                "The server's FloDrive Deleted Items could not be read right now.",
                DGrey, "deleted-none"));
        }
        else if (box.Folders.Count == 0)
        {
            panel.Children.Add(Line(
                "No deleted folders. A folder deleted for everyone is kept here for "
                + box.KeepDays + " days.",
                DGrey, "deleted-none"));
        }

        foreach (var entry in box.Folders)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4), Tag = "deleted-row" };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = entry.Name + (string.Equals(entry.Name, entry.RelativePath, StringComparison.OrdinalIgnoreCase)
                    ? "" : "  (" + entry.RelativePath + ")"),
                Foreground = DText, FontSize = 13, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, Tag = "deleted-name",
            });
            text.Children.Add(new TextBlock
            {
                Text = DeletedBoxText.DeletedLine(entry, now) + " · "
                    + DeletedBoxText.Size(entry.Bytes) + " · "
                    + DeletedBoxText.DaysLeft(entry.PurgeAfterUtc, now),
                Foreground = DGrey, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Tag = "deleted-detail",
            });
            // A restore already waiting for this entry is passed in, so the refusal text can cover
            // it.
            var refusal = DeletedBoxText.RestoreRefusal(
                entry, _boxWaiting.Contains(entry.Id));
            if (refusal != null)
            {
                text.Children.Add(Line(refusal, DGrey, "deleted-note"));
            }
            if (entry.PlaceholdersOnly)
            {
                text.Children.Add(Line(
                    "The server kept only placeholders of this folder: FloDrive Deleted Items "
                    + "holds only what the server had opened.",
                    DGrey, "deleted-note"));
            }
            row.Children.Add(text);

            var restore = DarkButton("Restore", true, 26);
            restore.Tag = "restore:" + entry.Id;
            restore.VerticalAlignment = VerticalAlignment.Center;
            restore.Margin = new Thickness(10, 0, 0, 0);
            // The button is disabled exactly when there is a refusal, and the refusal then becomes
            // its tooltip.
            restore.IsEnabled = refusal == null;
            restore.ToolTip = refusal
                ?? "Moves it back to " + entry.RelativePath + " on the server, for the server only. "
                    + "Then tick the computers that should get it.";
            // Without this, WPF shows no tooltip on a disabled button, and the reason for the
            // refusal would be hidden.
            ToolTipService.SetShowOnDisabled(restore, true);
            // Copied into locals so each button's handler keeps its own entry's id and name.
            var entryId = entry.Id;
            var name = entry.Name;
            restore.Click += (_, _) => RestoreDeleted(entryId, name);
            Grid.SetColumn(restore, 1);
            row.Children.Add(restore);

            panel.Children.Add(row);
        }

        foreach (var problem in box.Problems)
        {
            panel.Children.Add(Line(
                "“" + problem.Name + "” is not in FloDrive Deleted Items yet: " + problem.Message,
                RedSoft, "deleted-problem"));
        }
        foreach (var line in box.Unrecorded)
        {
            panel.Children.Add(Line(line + ": in FloDrive Deleted Items but not on its list "
                + "(look at it on the server).",
                DGrey, "deleted-unrecorded"));
        }
        var latest = box.Results.OrderByDescending(r => r.WhenUtc).FirstOrDefault();
        // Only the newest result is shown, and only while it is less than an hour old, so an old
        // outcome does not linger on the page.
        if (latest != null && now - latest.WhenUtc < TimeSpan.FromHours(1))
        {
            panel.Children.Add(Line(
                (latest.Name.Length > 0 ? "“" + latest.Name + "”: " : "") + latest.Message,
                latest.Ok ? DGreen : RedSoft, "deleted-result"));
        }
        try
        {
            // What has been asked of the server and what has been kept in the meantime, read from
            // the team's exchange.
            (IReadOnlyList<(DeleteEverywhereRequest Request, DeleteEverywhereResult? Result)> Asks, IReadOnlyList<TombstoneKept> Kept) pending;
            if (DeleteEverywhereStatusOverride != null)
            {
                pending = DeleteEverywhereStatusOverride();
            }
            else
            {
                // With no source the lists are empty, so nothing is added.
                pending = _source?.DeleteEverywhereStatus()
                    ?? ([], Array.Empty<TombstoneKept>());
            }
            var (asks, kept) = pending;
            // This shows asks the server has not answered, asks still waiting, and asks updated
            // within the last day. TakeLast keeps the five latest in the order the exchange gives
            // them.
            foreach (var ask in asks.Where(x => x.Result == null
                || x.Result.State == "waiting" || now - x.Result.UpdatedUtc < TimeSpan.FromDays(1))
                .TakeLast(5))
            {
                // At most two paths are named. For example, four paths a, b, c, d read "a, b and 2
                // more".
                var paths = string.Join(", ", ask.Request.Paths.Take(2))
                    + (ask.Request.Paths.Count > 2 ? " and " + (ask.Request.Paths.Count - 2) + " more" : "");
                // A state other than done or failed is treated as still waiting and shows the
                // server's message.
                var state = ask.Result == null ? "waits for the server"
                    : ask.Result.State == "done" ? "done: " + ask.Result.Message
                    : ask.Result.State == "failed" ? "not done: " + ask.Result.Message
                    : "waits: " + ask.Result.Message;
                panel.Children.Add(Line(
                    "Delete everywhere of " + paths + " (" + ask.Request.By + "): " + state,
                    ask.Result?.State == "failed" ? RedSoft : DGrey, "everywhere-request"));
            }
            foreach (var k in kept.Take(10))
            {
                panel.Children.Add(Line("“" + k.DrivePath + "” was " + k.Text + ".", DGrey,
                    "everywhere-kept"));
            }
        }
        catch
        {
        }
        if (_boxMessage.Length > 0)
        {
            panel.Children.Add(Line(_boxMessage, _boxMessageProblem ? RedSoft : DGreen, "deleted-message"));
        }
        return CardBox(panel, new Thickness(0, 0, 0, 14));
    }

    private static TextBlock Line(string text, Brush brush, string tag) => new()
    {
        Text = text,
        Foreground = brush,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 2),
        Tag = tag,
    };

    internal void RestoreDeleted(string entryId, string name)
    {
        // The manager check comes first, so neither the override nor the source is asked on behalf
        // of someone who may not make changes.
        var message = !IsManager()
            ? "Only an admin or the owner can make changes."
            : RestoreOverride != null
                ? RestoreOverride(entryId)
                : _source == null
                    ? "FloSync is not running on this PC."
                    : _source.RequestRestore(entryId, isOwner: true);
        // A null answer means the restore was asked for. Any other string is the refusal to show.
        _boxMessage = message ?? DeletedBoxText.RestoreAsked(name);
        _boxMessageProblem = message != null;
        // Setting both read times to MinValue makes the next build read the box and the history
        // from the source, so the outcome shows straight away instead of after the interval.
        _boxReadUtc = DateTime.MinValue;
        // The history is reset too, because a restore request adds to the change history.
        _historyReadUtc = DateTime.MinValue;
        Build(_last);
    }

    /// <summary>Records a new days-to-keep, for a test to stand in. Null asks the source.</summary>
    internal Func<int, string?>? SetKeepDaysOverride { get; set; }

    /// <summary>
    /// This checks rights, then parses the number, then checks its range, then asks before
    /// lowering. Only after all that is the new value recorded.
    /// </summary>
    internal void SaveKeepDays(string text, int current)
    {
        var message = !IsManager()
            ? "Only an admin or the owner can make changes."
            : null;
        // This value is only used once parsing has succeeded. When an earlier message is set, the
        // `??=` on the next line does not call RangeRefusal.
        var days = 0;
        if (message == null && !int.TryParse((text ?? "").Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out days))
        {
            message = "Type a number of days.";
        }
        message ??= DeletedBoxSettings.RangeRefusal(days);
        // A smaller number deletes things, so it is asked for. A bigger one only keeps more.
        if (message == null && days < current
            && !Confirm("keep:" + days, DeletedBoxSettings.LowerQuestion(current, days)))
        {
            return;
        }
        // When the number equals the current one, the source is not called and the page reports it
        // as saved.
        if (days != current)
        {
            message ??= SetKeepDaysOverride != null ? SetKeepDaysOverride(days)
                : _source == null ? "FloSync is not running on this PC."
                : _source.SetDeletedKeepDays(days, isOwner: true);
        }
        // The saved line repeats the trimmed text the user typed, not the parsed number.
        _boxMessage = message ?? "Saved. FloDrive Deleted Items keeps deleted folders "
            + (text ?? "").Trim() + " days.";
        _boxMessageProblem = message != null;
        _boxReadUtc = DateTime.MinValue;
        _historyReadUtc = DateTime.MinValue;
        Build(_last);
    }

    /// <summary>The lines of the deleted-folders area the page shows now, for the test to read once they are built.</summary>
    internal IReadOnlyList<string> DeletedFolderTexts =>
        LogicalDescendants(_restHost).OfType<TextBlock>()
            .Where(t => t.Tag is string tag && tag.StartsWith("deleted-", StringComparison.Ordinal))
            .Select(t => t.Text).ToList();

    /// <summary>The buttons that bring a folder back, for a test to find and use.</summary>
    internal IReadOnlyList<WpfButton> RestoreButtons =>
        LogicalDescendants(_restHost).OfType<WpfButton>()
            .Where(b => b.Tag is string tag && tag.StartsWith("restore:", StringComparison.Ordinal))
            .ToList();

    /// <summary>Stands in for the Yes the question waits on.</summary>
    internal Func<string, bool>? ConfirmDeleteEverywhereOverride { get; set; }

    /// <summary>The last outcome this page reported for deleting files everywhere, recorded even
    /// when a window was not there to show it.</summary>
    internal string? LastDeleteEverywhereMessage { get; private set; }

    /// <summary>The context menu for one folder line: the "Share link..." the page already had,
    /// with "Delete everywhere..." for the owner or an admin behind it. Null leaves a plain line
    /// without a menu (no FloSync here, or a non-managing share person), so a line gains a menu
    /// only when there is something on it.</summary>
    private System.Windows.Controls.ContextMenu? TreeLineMenu(string path)
    {
        var share = TreeShareMenuItem(path);
        // Without FloSync here, or for a non-manager, only the share item can be offered.
        if (_source == null || !IsManager())
        {
            if (share == null)
            {
                return null;
            }
            var plain = new System.Windows.Controls.ContextMenu();
            plain.Items.Add(share);
            return plain;
        }
        var menu = new System.Windows.Controls.ContextMenu();
        var delete = new System.Windows.Controls.MenuItem
        {
            Header = "Delete everywhere...",
            Tag = "tree-delete-everywhere",
        };
        delete.Click += (_, _) => DeleteEverywhere(new[] { path });
        menu.Items.Add(delete);
        if (share != null)
        {
            // Insert at 0 keeps "Share link..." above "Delete everywhere...".
            menu.Items.Insert(0, share);
        }
        return menu;
    }

    /// <summary>Deletes drive paths from the cloud first, and from every computer after - the order
    /// that makes mid-way loss the recoverable kind - and reports the outcome the same way the
    /// page's other reports are reported.</summary>
    internal string? DeleteEverywhere(IReadOnlyList<string> drivePaths)
    {
        // Every outcome goes through here, so the recorded message and the shown one are always
        // the same.
        string Done(string msg, bool problem)
        {
            LastDeleteEverywhereMessage = msg;
            ShowAddMessage(msg, problem);
            return msg;
        }
        if (_source == null)
        {
            return Done("FloSync is not running on this PC.", problem: true);
        }
        if (!IsManager())
        {
            return Done("Only the owner or an admin can delete files everywhere.", problem: true);
        }
        // The first refused path stops the whole batch, before anything is measured or asked.
        foreach (var drivePath in drivePaths)
        {
            var refusal = _source.DeleteEverywhereRefusal(drivePath);
            if (refusal != null)
            {
                return Done(refusal + ".", problem: true);
            }
        }
        var (files, bytes) = _source.MeasureDeleteEverywhere(drivePaths);
        // 90 days is used unless the box was listed and gives a positive number. This keeps the
        // question from quoting zero or a value from an unread box.
        var keepDays = 90;
        try
        {
            var box = _source.DeletedFolders();
            if (box.Status == DeletedBoxListingStatus.Ok && box.KeepDays > 0)
            {
                keepDays = box.KeepDays;
            }
        }
        catch
        {
        }
        // The question quotes the number of paths, files and bytes, and the days the server keeps
        // deleted folders.
        var question = DeleteEverywherePlanner.Question(drivePaths.Count, files, bytes, keepDays);
        bool yes;
        if (ConfirmDeleteEverywhereOverride != null)
        {
            yes = ConfirmDeleteEverywhereOverride(question);
        }
        else if (!CanShowDialogs)
        {
            // Be honest about a question that could not be put: leave the files alone and say so,
            // rather than read a missing answer as no and say nothing about it.
            WarnLog?.Invoke("[FloSync] delete everywhere question not shown (no running Syderio app): "
                + string.Join(", ", drivePaths));
            yes = false;
        }
        else
        {
            yes = FloSyncDeleteDialogs.ConfirmDanger(Window.GetWindow(this),
                "Delete everywhere", question, "Delete everywhere",
                "The server deletes the cloud copies first, then its own copy, then every "
                + "computer. A copy someone changed after this is kept and reported.");
        }
        // A No returns an empty message that is not marked as a problem, so a cancel reports
        // nothing.
        if (!yes)
        {
            return Done("", problem: false);
        }
        // The manager check is made again here and passed along with the request.
        var asked = _source.RequestDeleteEverywhere(drivePaths, isManager: IsManager());
        // A non-null answer is the server's refusal, and the selection is left as it was.
        if (asked != null)
        {
            return Done(asked, problem: true);
        }
        // The chosen files are cleared only once the request has been accepted, so a refused
        // request keeps the selection for another try.
        _files.Clear();
        return Done("Deleting everywhere: the server does it at its next check "
            + "(about a minute).", problem: false);
    }
}

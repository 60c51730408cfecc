/*
 * Turns a FloSync snapshot into a stack of bordered notices, and builds the pause-syncing button,
 * bar and note, with internal hooks that tests use to find and drive them. BuildNotices reads the
 * snapshot and the service to decide which messages appear; server windows get only the disk
 * warning. Pause requests go through PauseControl, which is an override, the service's control, or
 * nothing. PickPause and ResumeNow turn any exception into a failed result, record a timed note,
 * then call RedrawTop, which closes every pause menu before redrawing through Apply or Build. Test
 * accessors search the logical descendants of _top for a fixed Tag string.
 */
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.FloSync.Services;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Syderio.Modules.FloSync.Views;

public sealed partial class FloSyncView : UserControl
{
    /// <summary>
    /// The Restart Syderio button inside the notice that carries it. There is at most one.
    /// </summary>
    internal Button? RestartButton => LogicalDescendants(_top).OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "notice-restart-button"));

    /// <summary>
    /// Notices are stacked in a fixed order: disk, shared disk, plain copy, removals, then restart.
    /// Each is a rounded Border whose inner element carries a Tag, which the test accessors below
    /// search for.
    /// </summary>
    private UIElement BuildNotices(FloSyncSnapshot? s)
    {
        var panel = new StackPanel { Tag = "notices" };
        // A null snapshot still yields an empty panel rather than null, so the method always
        // returns an element.
        if (s is null) return panel;
        if (!string.IsNullOrEmpty(s.DiskWarning))
        {
            // DiskWarningEarly picks the colour for both text and border: true gives amber, false
            // gives red.
            var lower = s.DiskWarningEarly;
            var brush = lower ? DAmber : DRed;
            var note = new TextBlock
            {
                Text = s.DiskWarning,
                Foreground = brush,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Tag = "notice-disk"
            };
            panel.Children.Add(new Border
            {
                Background = DBody,
                BorderBrush = brush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(14, 10, 14, 10),
                Child = note,
                SnapsToDevicePixels = true
            });
        }
        // This notice and all the ones after it are skipped in a server window. The shared-disk
        // warning is always amber.
        if (!_serverWindow && !string.IsNullOrEmpty(s.SharedDiskWarning))
        {
            var note = new TextBlock
            {
                Text = s.SharedDiskWarning,
                Foreground = DAmber,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Tag = "notice-shared-disk"
            };
            panel.Children.Add(new Border
            {
                Background = DBody,
                BorderBrush = DAmber,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(14, 10, 14, 10),
                Child = note,
                SnapsToDevicePixels = true
            });
        }
        // A warning, so it is amber rather than red.
        if (!_serverWindow && _service is not null)
        {
            // The warnings are asked of the service on every build, and each string becomes its
            // own amber notice. With no service, none are shown.
            foreach (var w in _service.PlainCopyWarnings())
            {
                var note = new TextBlock
                {
                    Text = w,
                    Foreground = DAmber,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Tag = "notice-plain-copy"
                };
                panel.Children.Add(new Border
                {
                    Background = DBody,
                    BorderBrush = DAmber,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(0, 0, 0, 12),
                    Padding = new Thickness(14, 10, 14, 10),
                    Child = note,
                    SnapsToDevicePixels = true
                });
            }
        }
        if (!_serverWindow)
        {
            // One message per removal, with an OK that closes it for good.
            foreach (var n in s.RemovalNotices)
            {
                // Each removal notice gets its own OK button, so closing one leaves the others in
                // place.
                var ok = DarkButton("OK", primary: false, height: 26);
                ok.Tag = "notice-removed-ok";
                ok.Margin = new Thickness(12, 0, 0, 0);

                var text = new TextBlock
                {
                    Text = n.Text,
                    Foreground = DText,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = "notice-removed"
                };
                // Two columns: the text takes the remaining width and wraps, and the OK button
                // sits at its natural size on the right.
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(text);
                Grid.SetColumn(ok, 1);
                row.Children.Add(ok);

                var holder = new Border
                {
                    Background = DBody,
                    BorderBrush = n.Kept > 0 ? DAmber : DGreen,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(0, 0, 0, 12),
                    Padding = new Thickness(14, 10, 14, 10),
                    Child = row,
                    SnapsToDevicePixels = true
                };
                // The handler captures this notice's id and its holder, so each OK closes only its
                // own message.
                var id = n.Id;
                ok.Click += (_, _) =>
                {
                    // The service is told first so the next refresh leaves the message out. The
                    // holder is then collapsed at once instead of waiting for that refresh.
                    // DismissRemoval catches its own errors, so the collapse still runs.
                    DismissRemoval(id);
                    holder.Visibility = Visibility.Collapsed;
                };
                panel.Children.Add(holder);
            }
        }
        // The restart notice appears only when the snapshot reports the system folder ready.
        if (!_serverWindow && s.SystemFolderReady)
        {
            // The notice carries the restart button when there is a way to restart.
            var note = new TextBlock
            {
                Text = "Syderio's system folder is ready. Restart Syderio to use it.",
                Foreground = DText,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "notice-restart"
            };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(note);
            // Without a RestartAction the notice shows its text alone, and RestartButton then
            // finds nothing.
            if (RestartAction is not null)
            {
                var restart = DarkButton("Restart Syderio", primary: true, height: 26);
                restart.Tag = "notice-restart-button";
                restart.Margin = new Thickness(12, 0, 0, 0);
                restart.Click += (_, _) => RestartNow();
                Grid.SetColumn(restart, 1);
                row.Children.Add(restart);
            }
            panel.Children.Add(new Border
            {
                Background = DBody,
                BorderBrush = DGreen,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(14, 10, 14, 10),
                Child = row,
                SnapsToDevicePixels = true
            });
        }
        return panel;
    }

    /// <summary>Used instead of the service to close a removal message. Null while the service is in charge.</summary>
    internal Action<string>? DismissOverride { get; set; }

    /// <summary>
    /// Closes one removal message for good, so the next refresh keeps it gone.
    /// Never throws into the click.
    /// </summary>
    internal void DismissRemoval(string id)
    {
        // An override takes priority over the service. With neither, the call does nothing. Any
        // exception becomes a warning that carries its message.
        try
        {
            if (DismissOverride is not null) DismissOverride(id);
            else _service?.DismissRemovalNotice(id);
        }
        catch (Exception ex)
        {
            FloSyncViewHost.SafeWarn("[FloSync] a removal message could not be closed: " + ex.Message);
        }
    }

    /// <summary>
    /// Restart Syderio. Never throws into a WPF handler.
    /// </summary>
    internal void RestartNow()
    {
        // With no RestartAction set, nothing happens.
        try { RestartAction?.Invoke(); }
        catch (Exception ex) { FloSyncViewHost.SafeWarn("[FloSync] the restart for the system folder could not be started: " + ex.Message); }
    }

    // -- Pausing syncing, on the LAN page ---------------------------------------------------

    /// <summary>
    /// Used instead of <see cref="FloSyncService.PauseSyncing"/> when there is one. Null while
    /// the service is in charge.
    /// </summary>
    internal FloSyncPauseControl? PauseOverride { get; set; }

    /// <summary>
    /// A server window never has a pause control. Otherwise the override wins over the service, and
    /// an exception while reading the service's control counts as no control.
    /// </summary>
    private FloSyncPauseControl? PauseControl
    {
        get
        {
            if (_serverWindow) return null;
            if (PauseOverride != null) return PauseOverride;
            try { return _service?.PauseSyncing; }
            catch { return null; }
        }
    }

    private bool PauseMenuOpen
    {
        // True while any menu created by PauseDropDown is open.
        get { return _pauseMenus.Any(m => m.IsOpen); }
    }

    private FloSyncPause? CurrentPause
    {
        get
        {
            // Null means not paused: either there is no control, or reading Current threw.
            try
            {
                var control = PauseControl;
                return control == null ? null : control.Current;
            }
            catch { return null; }
        }
    }

    // No button means pausing is not available here: a server window, or no pause control.

    private UIElement? BuildPauseButton()
    {
        // Returning null leaves the button out altogether.
        var control = PauseControl;
        if (control == null) return null;
        FloSyncPauseAbility can;
        // If CanPause throws, the button is still drawn, but disabled, with a fallback reason as
        // its tooltip.
        try { can = control.CanPause; }
        catch { can = new FloSyncPauseAbility(false, "Pausing is not available here."); }

        var button = PauseDropDown("Pause syncing ▾", "pause-button", can.CanPause);
        // When pausing is refused, the control's own reason is shown as the tooltip.
        button.ToolTip = can.CanPause
            ? "Stop syncing on this PC for a while. It starts again by itself."
            : can.Reason;
        button.Margin = new Thickness(0, 0, 10, 0);
        return button;
    }

    private Button PauseDropDown(string text, string tag, bool enabled)
    {
        var btn = SmallButton(text, enabled);
        btn.Tag = tag;
        var menu = new ContextMenu { Tag = tag + "-menu" };
        // One menu item per length in FloSyncPauseRules.Choices, in that order. Its Tag is
        // "pause-choice:" plus the length, and clicking it calls PickPause with that length.
        foreach (var len in FloSyncPauseRules.Choices)
        {
            // The handler captures this local copy, so each item pauses for its own length.
            var choice = len;
            var item = new MenuItem { Header = FloSyncPauseText.Choice(choice), Tag = "pause-choice:" + choice.ToString() };
            item.Click += (_, _) => PickPause(choice);
            menu.Items.Add(item);
        }
        btn.ContextMenu = menu;
        // The menu is recorded so that PauseMenuOpen can see it and RedrawTop can close it.
        _pauseMenus.Add(menu);
        // Open on the left click too, not only the right one, and under the button.
        btn.Click += (_, _) => { menu.PlacementTarget = btn; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true; };
        return btn;
    }

    internal void PickPause(FloSyncPauseLength length)
    {
        var control = PauseControl;
        if (control == null) return;
        FloSyncPauseResult result;
        // An exception from Pause is treated like a refusal, with the exception's message as the
        // error.
        try { result = control.Pause(length); }
        catch (Exception ex) { result = FloSyncPauseResult.No(ex.Message); }
        // Say when the pause really ends, read back after setting it.
        var now = result.Ok ? CurrentPause : null;
        // For example, success with a pause read back gives Note(UntilUtc). A failure with no
        // error text gives "Pausing is not available here." A success whose read-back is null also
        // falls to result.Error or that fallback text.
        var text = !result.Ok || now == null
            ? (result.Error ?? "Pausing is not available here.")
            : FloSyncPauseText.Note(now.UntilUtc);
        // The note is flagged as an error only when the result failed, so a success with a null
        // read-back shows the fallback text in normal colours.
        SetPauseNote(text, !result.Ok);
        RedrawTop();
    }

    internal void ResumeNow()
    {
        var control = PauseControl;
        if (control == null) return;
        FloSyncPauseResult result;
        try { result = control.ResumeNow(); }
        catch (Exception ex) { result = FloSyncPauseResult.No(ex.Message); }
        // A successful resume clears any note at once. A failed one replaces the note with a red
        // error.
        if (result.Ok) _pauseNote = null;
        else SetPauseNote(result.Error ?? "The pause could not be ended.", true);
        RedrawTop();
    }

    private void SetPauseNote(string text, bool isError)
    {
        _pauseNote = text;
        _pauseNoteIsError = isError;
        // The note's expiry is stored, not scheduled. BuildPauseArea drops the note on the first
        // build after this moment.
        _pauseNoteUntilUtc = DateTime.UtcNow + PauseNoteFor;
    }

    private void RedrawTop()
    {
        // A menu left open over a bar that is gone is not clickable any more.
        foreach (var m in _pauseMenus) m.IsOpen = false;
        // With a snapshot held, Apply is used; without one, Build(null) is.
        if (_last != null) Apply();
        else Build(null);
    }

    /// <summary>
    /// The bar, the reason last asked for, and the note. Nothing at all while nothing
    /// is paused and no reason is waiting to be shown.
    /// </summary>
    private UIElement BuildPauseArea(FloSyncSnapshot? s)
    {
        var panel = new StackPanel { Tag = "pause-area" };
        // With no pause control, neither the bar nor the note appears, even if a note is still
        // set.
        if (PauseControl == null) return panel;
        // Expiry is checked only here. For example, a note set with PauseNoteFor of five seconds
        // stays until the first build at least five seconds later, however long that takes.
        if (_pauseNote != null && DateTime.UtcNow >= _pauseNoteUntilUtc) _pauseNote = null;

        var pause = CurrentPause;
        if (pause != null)
        {
            // What waits to go out.
            FloSyncWaitingToSend waiting;
            // If WaitingToSend throws, the bar is still drawn, using FloSyncWaitingToSend.None.
            try { waiting = PauseControl!.WaitingToSend; }
            catch { waiting = FloSyncWaitingToSend.None; }

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(new TextBlock
            {
                Text = FloSyncPauseText.Bar(pause.UntilUtc, waiting),
                Foreground = PauseBarText, FontSize = 12, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Tag = "pause-bar-text"
            });
            // Say when an update is waiting for the pause to end.
            var mine = s?.Devices.FirstOrDefault(d => d.IsThisPc)?.AppVersion;
            // Whether the extra line appears is decided by FloSyncPauseUpdateGate, from the pause,
            // this PC's version and the snapshot's Latest.
            if (FloSyncPauseUpdateGate.UpdateWaits(pause, mine, s?.Latest))
            {
                left.Children.Add(new TextBlock
                {
                    Text = FloSyncPauseText.UpdateWaiting(pause.UntilUtc),
                    Foreground = PauseBarText, FontSize = 12, Opacity = 0.85,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0), Tag = "pause-update-waiting"
                });
            }
            row.Children.Add(left);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            var resume = SmallButton("Resume now", enabled: true);
            resume.Tag = "pause-resume";
            resume.ToolTip = "Start syncing again now. Your changes go out and this PC catches up.";
            resume.Click += (_, _) => ResumeNow();
            right.Children.Add(resume);
            // A different length, counted from now.
            var change = PauseDropDown("Change time ▾", "pause-change", enabled: true);
            change.ToolTip = "Pause for another length of time, counted from now. A pause ends at most 2 days after it began.";
            right.Children.Add(change);
            Grid.SetColumn(right, 1);
            row.Children.Add(right);

            panel.Children.Add(new Border
            {
                Background = PauseBarBack,
                BorderBrush = PauseBarLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(14, 10, 10, 10),
                Child = row,
                SnapsToDevicePixels = true,
                Tag = "pause-bar"
            });
        }

        // The note is drawn even when no pause is active, for example after a refused request.
        if (_pauseNote != null)
        {
            // The note about the last pause request.
            panel.Children.Add(new Border
            {
                Background = PauseNoteBack,
                BorderBrush = _pauseNoteIsError ? DRed : DLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(14, 8, 14, 8),
                SnapsToDevicePixels = true,
                Child = new TextBlock
                {
                    Text = _pauseNote,
                    Foreground = _pauseNoteIsError ? DRed : DText,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Tag = "pause-note"
                }
            });
        }
        return panel;
    }

    /// <summary>The single Pause syncing button, for tests.</summary>
    internal Button? PauseButton => LogicalDescendants(_top).OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "pause-button"));

    /// <summary>The lengths a pause dropdown offers, in its own order.</summary>
    internal static IReadOnlyList<string> PauseChoicesOf(Button b)
    {
        // Returns the menu headers as strings, in menu order. A button without a menu gives an
        // empty list, and a null header gives an empty string.
        return b.ContextMenu?.Items.OfType<MenuItem>().Select(m => m.Header?.ToString() ?? "").ToList()
               ?? new List<string>();
    }

    /// <summary>Picks a length from a dropdown, by its text.</summary>
    internal static void ClickPauseChoice(Button b, string text)
    {
        // Headers are compared with Equals, so the text must match a header string exactly. If
        // nothing matches, nothing happens.
        var item = b.ContextMenu?.Items.OfType<MenuItem>().FirstOrDefault(m => Equals(m.Header, text));
        // Raising Click on the item runs the same handler a user click would, which calls
        // PickPause.
        item?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
    }

    /// <summary>
    /// Each of these returns the first element under _top with the given Tag, or null when that
    /// part is not drawn.
    /// </summary>
    internal string? PauseBarTextShown => LogicalDescendants(_top).OfType<TextBlock>().FirstOrDefault(t => Equals(t.Tag, "pause-bar-text"))?.Text;
    internal string? PauseUpdateWaitingShown => LogicalDescendants(_top).OfType<TextBlock>().FirstOrDefault(t => Equals(t.Tag, "pause-update-waiting"))?.Text;
    internal string? PauseNoteShown => LogicalDescendants(_top).OfType<TextBlock>().FirstOrDefault(t => Equals(t.Tag, "pause-note"))?.Text;
    internal Button? PauseResumeButton => LogicalDescendants(_top).OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "pause-resume"));
    internal Button? PauseChangeButton => LogicalDescendants(_top).OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "pause-change"));

    /// <summary>The header status text, for tests.</summary>
    internal string? HeaderPillText => LogicalDescendants(_top).OfType<TextBlock>().FirstOrDefault(t => Equals(t.Tag, "header-pill"))?.Text;

    /// <summary>The top bar, for tests.</summary>
    internal FrameworkElement TopForTest => _top;

    /// <summary>
    /// Used instead of the service's phone store. Null while the service is in charge.
    /// </summary>
    internal IPhoneStore? PhoneStoreOverride { get; set; }

    /// <summary>
    /// The signed-in account. Null means the host reads it.
    /// </summary>
    internal Func<string?>? MyUserIdOverride { get; set; }

    /// <summary>
    /// Asks whether to remove a phone. True when answered Yes.
    /// </summary>
    internal Func<string, bool>? ConfirmRemovePhoneOverride { get; set; }

    /// <summary>
    /// Asks whether to sign out. True when answered Yes.
    /// </summary>
    internal Func<string, bool>? ConfirmSignOutOverride { get; set; }

    /// <summary>
    /// The override is checked first, then the service. With neither, the result is null.
    /// </summary>
    private IPhoneStore? PhoneStoreNow() => PhoneStoreOverride ?? _service?.PhoneStore;

    private string? MyUserId()
    {
        // The override, when set, is called each time instead of asking the host.
        return MyUserIdOverride is not null
            ? MyUserIdOverride()
            : FloSyncViewHost.SafeCurrentUserId();
    }

    /// <summary>Looks one phone up by its target id, or null.</summary>
    private FloSyncPhoneView? PhoneViewOf(string targetId)
    {
        // The id is normalized before an ordinal, case-sensitive match against the snapshot's
        // phones.
        var id = AccessTargets.Normalize(targetId);
        // _last is copied to a local once, so the null check and the search use the same snapshot.
        var s = _last; // read once
        if (s is null) return null;
        return s.Phones.FirstOrDefault(p => string.Equals(p.TargetId, id, StringComparison.Ordinal));
    }

    private bool CanOpenPhone(string id)
    {
        // A phone can be opened only when a phone store exists and the current snapshot lists that
        // phone.
        return PhoneStoreNow() != null && PhoneViewOf(id) != null;
    }
}

/*
 * Builds the owner-facing parts of the FloSync view for phones, Resilio shares kept by a single
 * computer, and external sharing. A phone row opens a FloSyncAccessView popup built from one read
 * of the phone store. Its owner-only actions call back into the remove and sign-out handlers,
 * which go through the running service when there is one and straight to the store otherwise.
 * Resilio rows and shared links are cached in fields with a read time, so repeated rebuilds do not
 * ask again each time; the Resilio buttons force a reread and rebuild from _last. Override
 * properties let tests replace dialogs, data and the share card.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

public sealed partial class FloSyncView : UserControl
{
    // Opens the access panel for a phone and the computers of its person. Returns false when the phone, the phone store or the folder tree is missing.
    private bool ShowPhoneAccess(string targetId, FrameworkElement anchor)
    {
        var phone = PhoneViewOf(targetId);
        var store = PhoneStoreNow();
        // The override tree takes precedence over the service's drive tree; with neither, the
        // panel cannot be built and the method returns false.
        var tree = AccessTreeOverride ?? _service?.DriveTree;
        if (phone is null || store is null || tree is null) { return false; }
        // With a panel already open, the same device just brings it into view. Another device
        // first needs the user to accept losing unsaved edits; declining leaves the old panel open
        // and returns false.
        if (OpenAccessView is { } open)
        {
            if (string.Equals(open.DeviceId, phone.TargetId, StringComparison.Ordinal))
            {
                _popup!.BringIntoView(); // the same row again: show the panel that is already open
                return true;
            }
            if (open.IsDirty && !ConfirmDiscard()) { return false; } // unsaved changes on the other row
        }
        // The store is read once, and scope, tick scope, record and folder list all come from that
        // snapshot. The options get them through lambdas over these locals, so the panel sees this
        // snapshot and does not reread.
        var read = store.Read();
        var scope = PhoneAccess.ScopeOf(read, phone.PhoneId);
        var tickScope = PhoneAccess.TickScopeOf(read, phone.PhoneId);
        var phoneRecord = read.Find(phone.PhoneId);
        var hasComputers = phoneRecord is not null && PhoneAccess.HasComputers(read, phoneRecord);
        // When the store reports NotSetUp, its own folder list is not used and the view's
        // AccessFolderList supplies the folders.
        var folderList = read.Status == PhoneReadStatus.NotSetUp
            ? AccessFolderList()
            : read.Folders;
        var isOwner = IsOwner();
        var canEdit = PhoneAccess.CanEditPhone(isOwner, phone.UserId, MyUserId(), hasComputers);
        var site = _service?.Site;
        // TrimEnd removes every trailing backslash, so the site root arrives in the same form with
        // or without one.
        var driveRoot = site is null ? CompanyDrive.Current.Root : FloSyncAccess.RootOf(site).TrimEnd('\\');
        // The label is "UserLabel (MachineName)" with a site and only the Windows user name
        // without one; RemovePhoneFromPopup builds its "by" text the same way.
        var myLabel = site is null ? Environment.UserName : site.UserLabel + " (" + Environment.MachineName + ")";
        var title = PhoneAccess.Title(phone.PersonName);
        var firstName = PhoneAccess.FirstName(phone.PersonName);
        // The view is declared before the actions so their lambdas capture the variable; they run
        // only on a click, after the assignment below, which is why view! is used there.
        FloSyncAccessView? view = null;
        var actions = new List<AccessViewAction>();
        if (isOwner)
        {
            actions.Add(new AccessViewAction("Remove this phone", "access-remove-phone", "The phone deletes what the app keeps on it the next time it is used, and it is signed out.", true, () => RemovePhoneFromPopup(view!, phone)));
            actions.Add(new AccessViewAction("Sign " + firstName + " out everywhere", "access-sign-out-everywhere", "For a lost phone: " + firstName + " has to sign in again on every phone and computer.", true, () => SignOutEverywhereFromPopup(view!, phone)));
        }
        view = new FloSyncAccessView(new FloSyncAccessOptions(
            phone.TargetId,
            title,
            canEdit,
            new PhoneAccessStore(store, phone.PhoneId),
            tree,
            driveRoot,
            myLabel,
            null,
            null,
            () => scope,
            Compact: true,
            Kind: AccessTargetKind.Phone,
            null,
            false,
            null,
            () => folderList,
            null,
            null,
            Scope: tickScope,
            ExtraLine: PhoneAccess.KeptText(phone.KeptFiles, phone.KeptBytes),
            Actions: actions));
        view.ConfirmRemovals = (name, lines) => ConfirmRemovals(AccessTargetKind.Phone, name, lines);
        view.CloseRequested += HidePopup;
        // shown is captured so Saved closes the popup only if this view is still the open one, and
        // not a newer panel that replaced it.
        var shown = view;
        view.Saved += saved =>
        {
            if (ReferenceEquals(OpenAccessView, shown)) { HidePopup(); }
            if (_service is not null) { _ = RefreshAsync(); }
        };
        OpenPopup(view, phone.TargetId, anchor);
        return true;
    }

    // The owner removes a phone from its panel after a confirmation.
    private void RemovePhoneFromPopup(FloSyncAccessView view, FloSyncPhoneView phone)
    {
        // Store and ownership are checked again at click time, since both can change after the
        // panel was opened.
        var store = PhoneStoreNow();
        if (store is null || !IsOwner()) { return; }
        var title = PhoneAccess.Title(phone.PersonName);
        var firstName = PhoneAccess.FirstName(phone.PersonName);
        var message = "Remove " + title + "?\n\nThe next time the app is used on it, it deletes what the app keeps on the phone and signs out. To use the app on it again, " + firstName + " signs in again and it is added as a new phone.\n\nIs the phone lost? Then also sign " + firstName + " out everywhere.";
        // When ConfirmRemovePhoneOverride is set, its answer replaces the message box entirely;
        // otherwise only Yes continues.
        if (!(ConfirmRemovePhoneOverride?.Invoke(title) ?? Say(message, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)) { return; }
        var by = _service?.Site is { } site ? site.UserLabel + " (" + Environment.MachineName + ")" : Environment.UserName;
        // The same phone id, "by" text and flag go either to the service or, without one, directly
        // to the store.
        var result = _service is not null ? _service.RemovePhone(phone.PhoneId, by, true) : store.Remove(phone.PhoneId, by, true);
        // On failure the message is shown inside the panel and the panel stays open.
        if (!result.Ok) { view?.ShowMessage(result.Message, true); return; }
        if (view is not null && ReferenceEquals(OpenAccessView, view)) { HidePopup(); }
        if (_service is not null) { _ = RefreshAsync(); }
    }

    /// <summary>
    /// Signs the phone's person out on every device after a confirmation, then reports the outcome
    /// in the panel without closing it.
    /// </summary>
    private void SignOutEverywhereFromPopup(FloSyncAccessView view, FloSyncPhoneView phone)
    {
        var store = PhoneStoreNow();
        if (store is null || !IsOwner()) { return; }
        var firstName = PhoneAccess.FirstName(phone.PersonName);
        // A blank person name falls back to "this person" in the question, while the first name
        // still comes from PhoneAccess.FirstName.
        var name = string.IsNullOrWhiteSpace(phone.PersonName) ? "this person" : phone.PersonName.Trim();
        var message = "Sign " + name + " out on every phone and computer?\n\nUse this for a lost phone. " + firstName + " has to sign in again everywhere, also in Syderio on the computers. An app that is open already may take up to an hour to notice.";
        if (!(ConfirmSignOutOverride?.Invoke(phone.PersonName) ?? Say(message, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)) { return; }
        var result = _service is not null ? _service.SignOutEverywhere(phone.UserId, true) : store.SignOutEverywhere(phone.UserId, true);
        // The result message is shown whether or not it succeeded, marked as an error only when Ok
        // is false.
        view?.ShowMessage(result.Message, !result.Ok);
    }

    /// <summary>
    /// Draws a phone icon from three layers in a fixed-size grid: rounded body, inset screen, and a
    /// dot near the bottom. For width 10 and height 16: corner radius 2.4, screen margins 1.5,
    /// 1.76, 1.5, 3.52, and a dot of 2 set 0.8 above the bottom.
    /// </summary>
    internal static FrameworkElement PhoneGlyph(double width, double height, Brush body, Brush screen)
    {
        var root = new Grid { Width = width, Height = height, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        root.Children.Add(new Border { CornerRadius = new CornerRadius(Math.Max(2, width * 0.24)), Background = body });
        root.Children.Add(new Border { Margin = new Thickness(width * 0.15, height * 0.11, width * 0.15, height * 0.22), CornerRadius = new CornerRadius(1), Background = screen });
        var dot = Math.Max(2, width * 0.20);
        root.Children.Add(new System.Windows.Shapes.Ellipse { Width = dot, Height = dot, Fill = screen, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, height * 0.05) });
        return root;
    }

    // Tests set this to a list; otherwise the service is asked, at most every five seconds unless forced.
    internal Func<IReadOnlyList<ResilioRemoveRow>>? ResilioRowsOverride { get; set; }

    /// <summary>
    /// Returns the cached rows unless a reread is due. Without a service the list is empty, which
    /// hides the section.
    /// </summary>
    private IReadOnlyList<ResilioRemoveRow> ResilioRowsNow(bool force = false)
    {
        if (ResilioRowsOverride is not null) { return ResilioRowsOverride(); }
        if (_service is null) { return Array.Empty<ResilioRemoveRow>(); }
        // A reread happens when forced, when the last read is older than five seconds, or when the
        // clock now reads earlier than the stored time.
        if (force || DateTime.UtcNow - _resilioRowsReadUtc > TimeSpan.FromSeconds(5) || DateTime.UtcNow < _resilioRowsReadUtc)
        {
            try { _resilioRows = _service.ResilioRemoveRows(); } catch { } // a failed look keeps what was shown
            // The time is stamped even after a failed read, so a failing service is asked at most
            // every five seconds.
            _resilioRowsReadUtc = DateTime.UtcNow;
        }
        return _resilioRows;
    }

    // The section is shown only to the owner, not in a server window, and only when there is a row.
    private void AddResilioRemoveSection()
    {
        if (_serverWindow || !IsOwner()) { return; }
        var rows = ResilioRowsNow();
        if (rows.Count == 0) { return; }
        // The same rows feed the header count and the card builder, so the two cannot disagree.
        AddSection(_restHost, "resilio-remove", "Resilio shares on one computer: " + rows.Count, () => BuildResilioRemoveCard(rows));
    }

    private UIElement BuildResilioRemoveCard(IReadOnlyList<ResilioRemoveRow> rows)
    {
        var stack = new StackPanel { Margin = new Thickness(14, 10, 14, 10), Tag = "resilio-remove" };
        stack.Children.Add(Line("A Resilio share that only one computer has, and that is not a FloSync folder. That computer lists its files first; it can be removed only when it is empty or holds only Resilio's own files. The folder goes to that computer's Recycle Bin, nothing is deleted for good.", DGrey, "resilio-remove-intro"));
        foreach (var row in rows) { stack.Children.Add(ResilioRow(row)); }
        return DarkCard(stack);
    }

    /// <summary>
    /// The text is chosen in order: a pending request, then the current answer, then an expired
    /// request, then "not looked at". Because nowUtc is a parameter, the expiry check depends only
    /// on the arguments.
    /// </summary>
    internal static string ResilioStatusLine(ResilioRemoveRow r, DateTime nowUtc)
    {
        if (r.Waiting && r.Request is not null)
        {
            return "Waiting for " + r.PcName + " to " + (r.Request.Kind == ResilioRemoveKind.Look ? "list the files" : "remove the share") + " (asked " + FloSyncText.When(r.Request.CreatedUtc) + "). It answers within a minute while it is on.";
        }
        var a = r.Current;
        if (a is not null) { return ResilioShareRemoval.AnswerLine(a, r.PcName); }
        if (r.Request is not null && nowUtc - r.Request.CreatedUtc > ResilioShareRemoval.MaxAge)
        {
            // Only whole days of MaxAge are printed.
            return "The last request expired: " + r.PcName + " did not answer within " + ResilioShareRemoval.MaxAge.Days + " days.";
        }
        return "Not looked at yet.";
    }

    private UIElement ResilioRow(ResilioRemoveRow r)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 4), Tag = "resilio-row:" + r.DeviceId + ":" + r.Share };
        stack.Children.Add(new TextBlock { Text = "“" + r.Share + "” on " + r.PcName, Foreground = DText, FontSize = 13, FontWeight = FontWeights.SemiBold });
        var answer = r.Current;
        // The colour follows the answer's state. Looked turns amber only when its verdict does not
        // allow removal; no answer or any other state is grey.
        stack.Children.Add(Line(ResilioStatusLine(r, DateTime.UtcNow), answer?.State switch
        {
            ResilioRemoveState.Removed => DGreen,
            ResilioRemoveState.Problem => DRed,
            ResilioRemoveState.Refused => DAmber,
            ResilioRemoveState.Looked when !ResilioShareRemoval.MayRemove(answer.Verdict) => DAmber,
            _ => DGrey
        }, "resilio-status:" + r.DeviceId));
        if (r.Note is not null) { stack.Children.Add(Line(r.Note, DimTextBrush, "resilio-note:" + r.DeviceId)); }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // Look is offered while the row is not done, and is disabled once removal is already
        // possible.
        if (!r.Done && r.CanLook)
        {
            var look = DarkButton(answer is null ? "Look at the files" : "Look again", enabled: !r.CanRemove, height: 26);
            look.Tag = "resilio-look:" + r.DeviceId;
            look.Click += (_, _) => ResilioLook(r);
            buttons.Children.Add(look);
        }
        if (!r.Done && r.CanRemove)
        {
            var remove = DarkButton("Remove from " + r.PcName, enabled: true, height: 26);
            remove.Tag = "resilio-remove:" + r.DeviceId;
            remove.Margin = new Thickness(8, 0, 0, 0);
            remove.Click += (_, _) => ResilioRemove(r);
            buttons.Children.Add(remove);
        }
        // Cancel depends only on Waiting, not on Done.
        if (r.Waiting)
        {
            var cancel = DarkButton("Cancel the request", enabled: true, height: 26);
            cancel.Tag = "resilio-cancel:" + r.DeviceId;
            cancel.Click += (_, _) => ResilioCancel(r);
            buttons.Children.Add(cancel);
        }
        if (buttons.Children.Count > 0) { stack.Children.Add(buttons); }
        // Files are listed only for an answer that has files and whose share has not been removed.
        if (answer is not null && answer.Files.Count > 0 && answer.State != ResilioRemoveState.Removed)
        {
            // Folders are dropped, and at most the first 30 remaining entries are shown.
            var files = answer.Files.Where(f => f.Kind != ShareEntryKind.Folder).ToList();
            foreach (var f in files.Take(30))
            {
                // A modified time of DateTime.MinValue is left out of the line, and the colour
                // follows the entry kind.
                stack.Children.Add(new TextBlock { Text = f.Path + "   " + FloSyncTrayMapper.Bytes(f.Size) + (f.ModifiedUtc == DateTime.MinValue ? "" : ", " + FloSyncText.When(f.ModifiedUtc)) + ", " + ResilioShareRemoval.KindText(f.Kind), Foreground = f.Kind == ShareEntryKind.File ? DimTextBrush : f.Kind == ShareEntryKind.Link ? DGrey : DText, FontSize = 11.5, Margin = new Thickness(10, 1, 0, 1), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = f.Path, Tag = "resilio-file" });
            }
            var shown = Math.Min(files.Count, 30);
            // The remainder is counted from the answer's FileCount. For example, with FileCount
            // 2500, 30 shown and Truncated set, the line reads "and 2,470 more (the answer lists
            // the first 2000)".
            var more = answer.FileCount - shown;
            if (more > 0) { stack.Children.Add(Line("and " + more.ToString("N0", CultureInfo.InvariantCulture) + " more" + (answer.Truncated ? " (the answer lists the first " + 2000 + ")" : ""), DGrey, "resilio-more")); }
        }
        return stack;
    }

    // The question the owner has to answer before a computer's folder goes to its Recycle Bin.
    internal static string ResilioRemoveQuestion(ResilioRemoveRow r)
    {
        return "Remove the Resilio share “" + r.Share + "” from " + r.PcName + "?\n\n" + r.PcName + " checks that the folder still holds exactly the files listed, tells Resilio to let go, and puts the folder in its Recycle Bin (or in Syderio's Removed copies for " + 30 + " days). Nothing is deleted for good. If any other file is there, nothing is removed.\n\nResilio may still list " + r.Share + " as missing in its own window on " + r.PcName + "; it can be removed from Resilio's list by hand.\n\nRemove it?";
    }

    /// <summary>
    /// Look, Remove and Cancel share one shape: owner and service checks, one service call, its
    /// message shown, a forced reread of the rows, then a rebuild from _last so the new state
    /// appears at once.
    /// </summary>
    internal void ResilioLook(ResilioRemoveRow r)
    {
        if (!IsOwner()) { ShowTakeoverMessage("Only the owner can remove a Resilio share from a computer.", true); return; }
        if (_service is null) { ShowTakeoverMessage("FloSync is not running on this PC.", true); return; }
        var result = _service.AskResilioShareLook(r.Share, r.DeviceId, r.PcName, true);
        ShowTakeoverMessage(result.Message, !result.Ok);
        ResilioRowsNow(force: true);
        Build(_last);
    }

    internal void ResilioRemove(ResilioRemoveRow r)
    {
        if (!IsOwner()) { ShowTakeoverMessage("Only the owner can remove a Resilio share from a computer.", true); return; }
        if (_service is null) { ShowTakeoverMessage("FloSync is not running on this PC.", true); return; }
        // The confirmation is keyed by the share name; declining stops before anything is asked of
        // the service.
        if (!Confirm("resilio-remove:" + r.Share, ResilioRemoveQuestion(r))) { return; }
        var result = _service.AskResilioShareRemove(r.Share, r.DeviceId, r.PcName, true);
        ShowTakeoverMessage(result.Message, !result.Ok);
        ResilioRowsNow(force: true);
        Build(_last);
    }

    internal void ResilioCancel(ResilioRemoveRow r)
    {
        if (!IsOwner()) { ShowTakeoverMessage("Only the owner can remove a Resilio share from a computer.", true); return; }
        if (_service is null) { ShowTakeoverMessage("FloSync is not running on this PC.", true); return; }
        var result = _service.CancelResilioShareRequest(r.DeviceId, true);
        // On success the message is composed here rather than taken from the result.
        ShowTakeoverMessage(result.Ok ? "The request to " + r.PcName + " was cancelled." : result.Message, !result.Ok);
        ResilioRowsNow(force: true);
        Build(_last);
    }

    // Share buttons show only where a share context is available (never in a server window) and the answer is not "Do not allow".
    internal Func<IShareContext?>? ShareContextOverride { get; set; }
    internal Func<bool?>? MayShareOverride { get; set; }
    internal Action<string>? OpenShareCardOverride { get; set; }

    // Tests read the links with one synchronous call, because a background ContinueWith cannot be awaited deterministically without dispatcher pumping.
    internal bool SharedLinksInline { get; set; }

    internal Func<string, bool>? ConfirmStopLinkOverride { get; set; }
    internal Func<string, bool>? CopyLinkOverride { get; set; }

    /// <summary>
    /// Returns null in a server window, and also when looking up the context throws.
    /// </summary>
    private IShareContext? ShareContext()
    {
        if (_serverWindow) { return null; }
        try { return ShareContextOverride is not null ? ShareContextOverride() : FloSyncViewHost.SafeShare(); }
        catch { return null; }
    }

    /// <summary>
    /// Only an explicit false hides the buttons; an unknown (null) answer still shows them.
    /// </summary>
    internal bool ShareButtonsShown()
    {
        if (ShareContext() is null) { return false; }
        var may = MayShareOverride is not null ? MayShareOverride() : FloSyncViewHost.SafeMayShareNow();
        return may != false;
    }

    internal string FullPathOf(string relativePath)
    {
        // The root comes from the source's site or the company drive, loses trailing backslashes,
        // and is joined to the canonical relative path with exactly one backslash.
        var root = (_source is not null ? FloSyncAccess.RootOf(_source.Site) : CompanyDrive.Current.RootWithSlash).TrimEnd('\\');
        return root + "\\" + FloSyncAccess.CanonPath(relativePath);
    }

    // The Share button in a tree row, or null when sharing is not shown. Tag "tree-share:<path>", so a test finds it without the rendering engine.
    private UIElement? TreeShareSlot(FloSyncFileEntry e, string path)
    {
        if (!ShareButtonsShown()) { return null; }
        var button = DarkButton("Share", enabled: true, height: 22);
        button.Tag = "tree-share:" + path;
        button.FontSize = 11.5;
        button.Margin = new Thickness(6, 0, 4, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
        button.ToolTip = "Share external with FloDrive. Makes a link for someone outside the company" + (e.IsFolder ? " to see this folder and, if you allow it, add files to it." : " to download this file.");
        // Marking the click handled keeps the surrounding tree row from acting on it.
        button.Click += (_, ev) => { ev.Handled = true; OpenShareCard(path); };
        button.MouseLeftButtonUp += (_, ev) => ev.Handled = true; // the row must not see the click too
        return button;
    }

    /// <summary>
    /// The context-menu form of the Share button follows the same rule: null when sharing is not
    /// shown.
    /// </summary>
    private MenuItem? TreeShareMenuItem(string path)
    {
        if (!ShareButtonsShown()) { return null; }
        var item = new MenuItem { Header = "Share external with FloDrive..." };
        item.Tag = "tree-share-menu";
        item.Click += (_, _) => OpenShareCard(path);
        return item;
    }

    // What the Share button does, tests call this directly with no button behind the click.
    internal void OpenShareCard(string relativePath)
    {
        // The override receives the full path and bypasses the context, dialog and link-cache
        // steps.
        var full = FullPathOf(relativePath);
        if (OpenShareCardOverride is not null) { OpenShareCardOverride(full); return; }
        var ctx = ShareContext();
        if (ctx is null) { return; }
        // Without a running app to host dialogs, the attempt is logged and nothing opens.
        if (!CanShowDialogs)
        {
            WarnLog?.Invoke("[Share] card not opened (no running Syderio app): " + relativePath);
            return;
        }
        // A failure to open is logged rather than thrown into the click handler.
        try { ShareExternalWindow.Open(ctx, full, Window.GetWindow(this)); }
        catch (Exception ex) { WarnLog?.Invoke("[Share] the share card could not open: " + ex.Message); }
        _sharedLinks = _sharedLinks with { ReadUtc = DateTime.MinValue }; // the new link shows up on the next refresh
    }

    // The section of existing links, "Shared links (N)".
    private void AddSharedLinksSection()
    {
        // The count comes from the cached links and can be older than the last share; it is left
        // out when zero.
        if (ShareContext() is null) { return; }
        var n = _sharedLinks.Links.Count;
        AddSection(_restHost, SharedLinksKey, "Shared links" + (n > 0 ? " (" + n + ")" : ""), BuildSharedLinks);
    }

    // The links as they showed for this view the last time it was built (tests).
    internal IReadOnlyList<ShareLink> SharedLinksShown => _sharedLinks.Links;

    /// <summary>
    /// Starts at most one read of the shared links, and only when the cached copy is due.
    /// </summary>
    private void EnsureSharedLinksFresh(IShareContext ctx)
    {
        var now = DateTime.UtcNow;
        if (_sharedLinks.Reading) { return; }
        // The cache is kept while younger than SharedLinksEvery and not stamped in the future.
        // ReadUtc set to DateTime.MinValue, as OpenShareCard does, always counts as due.
        if (now - _sharedLinks.ReadUtc < SharedLinksEvery && now >= _sharedLinks.ReadUtc) { return; }
        // Reading is set before the read starts, so builds in between do not start a second read.
        _sharedLinks = _sharedLinks with { Reading = true };
        // The inline path replaces the whole cache with the result of one synchronous read.
        if (SharedLinksInline) { _sharedLinks = ReadSharedLinks(ctx); return; }
        // The read runs on the thread pool, and the continuation runs on the default scheduler,
        // not on the UI thread.
        _ = Task.Run(() => ReadSharedLinks(ctx)).ContinueWith(done =>
        {
            // The answer is stored on the UI thread. A failed read clears Reading so a later build tries again.
            Dispatcher.InvokeAsync(() => _sharedLinks = done.Status == TaskStatus.RanToCompletion
                ? done.Result
                : _sharedLinks with { Reading = false, ReadUtc = DateTime.UtcNow });
        }, TaskScheduler.Default);
    }
}

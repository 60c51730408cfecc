/*
 * Shows and edits which computers get each folder on the Folders tab. The access list comes from
 * TickStore and is cached in _tickRead as (result, time read, reading flag). Only the page-source
 * case reads it in the background. TickViewsFor turns the list into a SubTickView for each folder
 * that offers a choice, and TreeTickSlot puts a button on that folder's row. ToggleTickList opens
 * one folder's editor (TreeTickEditor with a TickPersonRow per computer). A click on a person runs
 * ApplySubTick, which reads the list fresh, plans the change, confirms any removals and saves
 * through SaveTicks. _tickOpenPath and _tickMessage persist between rebuilds, and changing either
 * is followed by RebuildFolders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

public sealed partial class FloSyncView
{
    // Who gets a folder's parts, on the Folders tab.

    private IAccessStore TickStore => AccessStoreOverride ?? _source?.PageAccessStore;

    // What was open and what was said, for the tests to read back.
    internal string TickOpenPath => _tickOpenPath;
    internal string TickMessage => _tickMessage;

    // The access list. Read straight away when there is no page source,
    // and otherwise in the background (kept for a while, so a list of
    // folders does not read the file once for every button in it).
    private AccessRead TickReadNow()
    {
        // No store means no list at all. Callers treat null as nothing to show.
        var store = TickStore;
        if (store is null)
        {
            return null;
        }
        var (read, at, reading) = _tickRead;
        // The cache is reused while younger than TickReadEvery. A time later than now (clock moved
        // back) forces a fresh read. While a background read runs, the old value is returned, even
        // if it is null.
        if ((read is not null && DateTime.UtcNow - at < TickReadEvery && at <= DateTime.UtcNow) || reading)
        {
            return EnsureCanAdd(read);
        }
        // With an override store or no page source, the list is read on the calling thread and
        // cached at once.
        if (AccessStoreOverride is not null || _source is null)
        {
            AccessRead result;
            try
            {
                result = store.Read();
            }
            catch
            {
                // A failed read is cached as Unreadable like any result, so it is not retried
                // until TickReadEvery passes.
                result = AccessRead.Unreadable;
            }
            _tickRead = (result, DateTime.UtcNow, false);
            return EnsureCanAdd(result);
        }
        // Marks a read as running but keeps the old value and time, so calls in the meantime get
        // the old read and start no second task.
        _tickRead = (read, at, true);
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                return store.Read();
            }
            catch
            {
                return AccessRead.Unreadable;
            }
        }).ContinueWith(t =>
        {
            // A faulted or cancelled task also ends as Unreadable, so the reading flag is always
            // cleared.
            var done = t.IsCompletedSuccessfully ? t.Result : AccessRead.Unreadable;
            // The cache is written and the folders rebuilt on the UI thread, never on the pool
            // thread that did the read.
            Dispatcher.BeginInvoke(() =>
            {
                _tickRead = (done, DateTime.UtcNow, false);
                // Only the glances that are open change: no page refresh.
                RebuildFolders(_last);
            });
        }, System.Threading.Tasks.TaskScheduler.Default);
        // Returns the previous value straight away. On the very first background read this is
        // EnsureCanAdd(null).
        return EnsureCanAdd(read);
    }

    /// <summary>
    /// With null, the time becomes MinValue, so the next TickReadNow reads again. With a saved
    /// read, that read is kept and its age restarts from now.
    /// </summary>
    private void ForgetTickRead(AccessRead saved = null)
        => _tickRead = (saved, saved is null ? DateTime.MinValue : DateTime.UtcNow, false);

    private IReadOnlyList<string> TickCompanyPaths()
    {
        try
        {
            // Subfolder paths are dropped from the company list. Any error gives an empty list,
            // and then no folder offers a choice.
            return CompanyFolderPaths().Where(IsNotSubFolderPath).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private Dictionary<string, SubTickView> TickViewsFor(IEnumerable<string> folderPaths)
    {
        // Keys ignore case, matching every other path comparison here.
        var views = new Dictionary<string, SubTickView>(StringComparer.OrdinalIgnoreCase);
        // No snapshot yet, or a snapshot reporting a problem, gives no buttons at all.
        if (_last is null || _last.Problem is not null)
        {
            return views;
        }
        var paths = folderPaths.ToList();
        if (paths.Count == 0)
        {
            return views;
        }
        // Nothing has to be read when no folder here offers a choice.
        var company = TickCompanyPaths();
        // The access list is read only if at least one of these paths offers a choice.
        var offering = paths.Where(p => SubFolderTicks.Offers(p, company)).ToList();
        if (offering.Count == 0)
        {
            return views;
        }
        var access = TickReadNow();
        if (access is null)
        {
            return views;
        }
        foreach (var path in offering)
        {
            try
            {
                // A path that throws is left out, and the other folders still get their views.
                views[path] = SubFolderTicks.Of(access.List, path, _last.Devices, _last.RemovedPcs);
            }
            catch
            {
            }
        }
        return views;
    }

    // Changes whenever what is shown here would.
    private string TickSig(Dictionary<string, SubTickView> ticks)
        => string.Join(";", ticks
               .OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
               .Select(k => k.Key + "=" + k.Value.Text + "/" + k.Value.PartCount
                            + (string.Equals(_tickOpenPath, k.Key, StringComparison.OrdinalIgnoreCase)
                                   ? "{" + string.Join(",", k.Value.People.Select(x =>
                                         x.DeviceId + ":" + x.State + ":" + x.Via + ":" + x.Online + ":" + x.Removed + ":" + x.Name)) + "}" : ""))) + "|open:" + _tickOpenPath
               + "|msg:" + _tickMessage + _tickMessageProblem + "|m:" + IsManager();

    // The button on a folder row, or nothing for a file or for a folder
    // where there is no choice.
    private UIElement TreeTickSlot(FloSyncFileEntry e, string path, SubTickView ticks)
    {
        // Files, and folders with no view in the dictionary, get no button.
        if (!e.IsFolder || ticks is null)
        {
            return null;
        }
        var open = string.Equals(_tickOpenPath, path, StringComparison.OrdinalIgnoreCase);
        var count = ticks.Count;
        // The person glyph appears only when the count is above zero. The arrow points up while
        // this folder's list is open and down otherwise.
        var btn = DarkButton((count > 0 ? "👤 " : "") + ticks.Text + (open ? " ▴" : " ▾"), open, 22);
        btn.Tag = "tree-people:" + path;
        btn.FontSize = 11.5;
        btn.Margin = new Thickness(6, 0, 10, 0);
        btn.VerticalAlignment = VerticalAlignment.Center;
        btn.ToolTip = ticks.Tip + (IsManager() ? " Click to choose who gets it." : "");
        btn.Click += (_, ev) =>
        {
            // The folder is a button too: opening the list does not open it.
            ev.Handled = true;
            ToggleTickList(path);
        };
        // The mouse release is swallowed too, so the row under the button does not react to it.
        btn.MouseLeftButtonUp += (_, ev) => ev.Handled = true;
        return btn;
    }

    internal void ToggleTickList(string path)
    {
        // Canonical form makes the comparison with _tickOpenPath match. The same path closes the
        // list and any other path replaces it, so at most one list is open.
        var same = FloSyncAccess.CanonPath(path);
        _tickOpenPath = string.Equals(_tickOpenPath, same, StringComparison.OrdinalIgnoreCase) ? null : same;
        _tickMessage = "";
        _tickMessageProblem = false;
        // The current read is kept but its age restarts, so opening a list starts no new read.
        ForgetTickRead(_tickRead.Item1);
        RebuildFolders(_last);
    }

    private UIElement TreeTickEditor(SubTickView v, int level)
    {
        // Changes need both a manager and a writable store. Without them, the heading says who can
        // change it and rows are not clickable.
        var can = IsManager() && TickStore is { } s && s.CanWrite;
        var last = LastPartOf(v.Path);
        var panel = new StackPanel
        {
            // Under its own row, further in, with what it applies to.
            Margin = new Thickness(10 + level * 18 + 42, 2, 14, 8),
            Tag = "tree-people-list:" + v.Path
        };
        var box = new Border
        {
            Background = DBody,
            BorderBrush = DLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Child = panel
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Who gets " + last + (can ? "" : " (only the owner or an admin can change this)"),
            Foreground = DText,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 2)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "A ticked person gets " + v.Path + " on their computer, with nothing else of the folders above it.",
            Foreground = DGrey,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        if (v.People.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "No computers yet.", Foreground = DimTextBrush, FontSize = 12 });
        }
        foreach (var person in v.People)
        {
            panel.Children.Add(TickPersonRow(v, person, can));
        }
        // The message shows under whichever list is open. Opening or closing a list clears it.
        if (_tickMessage.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = _tickMessage,
                Foreground = _tickMessageProblem ? DRed : DGreen,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Tag = "tree-people-message"
            });
        }
        return box;
    }

    // One computer: the box it can be ticked by, its name, and what it has
    // — on its own, through another folder, or not at all — and why.
    private UIElement TickPersonRow(SubTickView v, SubTickPerson person, bool manager)
    {
        // A removed computer is never clickable, even for a manager, and is drawn at half opacity.
        var clickable = manager && !person.Removed;
        var row = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            Tag = "tree-person:" + person.DeviceId,
            Opacity = person.Removed ? 0.5 : 1
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Ticked gives a filled box with a check, Partly gives an outlined box with a dash, and
        // any other state gives an empty box.
        var own = person.State == AccessState.Ticked;
        var part = person.State == AccessState.Partly;
        var box = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Background = own ? Purple : DHead,
            BorderBrush = own || part ? Purple : DimTextBrush,
            BorderThickness = new Thickness(1.5),
            Cursor = clickable ? Cursors.Hand : Cursors.Arrow,
            Tag = "tree-person-box",
            // A dash when only some of the folder's parts get there: still
            // something here, nothing more.
            Child = own
                ? new TextBlock
                {
                    Text = "✓",
                    Foreground = White,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -1, 0, 0)
                }
                : part ? new Border { Width = 8, Height = 2, Background = Purple, CornerRadius = new CornerRadius(1) } : null
        };
        row.Children.Add(box);

        var name = new TextBlock
        {
            Text = person.Name,
            Foreground = DText,
            FontSize = 12.5,
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        // How it has it, and why.
        var desc = person.Removed
                      ? "removed from the network"
                      : person.Via is not null
                          ? "with all of " + LastPartOf(person.Via)
                          : part ? "only folders inside it"
                          : own ? person.Online ? "has it" : "has it, offline" : "";
        // The note checks conditions in order: removed, then held through another folder (Via),
        // then partly, then ticked (online or offline). Otherwise it is empty.
        var note = new TextBlock
        {
            Text = desc,
            Foreground = own ? DGreen : DGrey,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(note, 2);
        row.Children.Add(note);

        // Non-managers get a tooltip only for removed computers. For managers, a Via holding takes
        // precedence over own and part.
        row.ToolTip = person.Removed ? "Removed from the network: it gets no folders."
                   : !manager ? null
                   : person.Via is not null ? "Unticking keeps the rest of " + LastPartOf(person.Via) + " on " + person.Name + " and takes only " + LastPartOf(v.Path) + " away."
                   : own ? "Untick to take " + LastPartOf(v.Path) + " away from " + person.Name + "."
                   : part ? "Tick to give " + person.Name + " all of " + LastPartOf(v.Path) + "."
                   : "Tick to give " + person.Name + " " + LastPartOf(v.Path) + " only.";

        if (clickable)
        {
            // A transparent background, rather than none, lets the whole row receive hover and
            // clicks, not just its text.
            row.Background = Brushes.Transparent;
            row.Cursor = Cursors.Hand;
            row.MouseEnter += (_, _) => row.Background = DHover;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (_, ev) =>
            {
                ev.Handled = true;
                // The click toggles this computer for this folder. The outcome arrives as a tick
                // message and a rebuild.
                ApplySubTick(person.DeviceId, person.Name, v.Path);
            };
        }
        return row;
    }

    // Who gets a folder, saved through the access store. Returns whether
    // the folder was saved.
    internal bool ApplySubTick(string deviceId, string personName, string path)
    {
        if (!IsManager())
        {
            SetTickMessage("Only an admin or the owner can make changes.", true);
            return false;
        }
        var store = TickStore;
        if (store is null || !store.CanWrite)
        {
            SetTickMessage("Who gets a folder is changed on a PC with FloSync running.", true);
            return false;
        }
        // The whole list, with whatever it says sitting in it.
        AccessRead read;
        try
        {
            // The list is read fresh here, not from the cache, so the change is planned on what is
            // stored now.
            read = store.Read();
        }
        catch
        {
            read = AccessRead.Unreadable;
        }
        // CanAdd is required for any change, including one that only removes.
        if (!read.CanAdd)
        {
            SetTickMessage("The access list cannot be read right now, so nothing was changed. Try again in a moment.", true);
            return false;
        }
        // Toggle works out the computer's new root list from the current list, the folder tree,
        // the access folders and removed PCs. A plan that is not Ok changes nothing.
        var plan = SubFolderTicks.Toggle(read.List, deviceId, path, ListTree(), AccessFolderList(), _last?.RemovedPcs);
        if (!plan.Ok)
        {
            SetTickMessage(plan.Error ?? "Nothing changed.", true);
            return false;
        }
        if (plan.Removals.Count > 0)
        {
            // Taking folders away is confirmed first, listed, with the
            // copies that would be left when that number drops.
            if (!read.CanRemove)
            {
                SetTickMessage("The access list could not be read in full right now, so nothing can be taken away. Try again in a moment.", true);
                return false;
            }
            // FewCopiesLines compares the computer's current roots with the new ones. Any lines
            // returned switch to the few-copies confirmation instead of the plain removal one.
            var few = FewCopiesLines(plan.DeviceId, read.List.Roots(plan.DeviceId), plan.NewRoots);
            if (few.Count > 0
                    ? !ConfirmFewCopies(personName, few, plan.Removals)
                    : !ConfirmRemovals(null, personName, plan.Removals))
            {
                // A declined confirmation returns false with no message.
                return false;
            }
        }
        // The wording depends on whether the diff removed or trimmed anything. Otherwise the
        // change is treated as a grant.
        return SaveTicks(store, plan.DeviceId, plan.NewRoots,
            plan.Diff.Removed.Count + plan.Diff.Trimmed.Count > 0
                ? personName + " no longer gets " + LastPartOf(path) + ". It is deleted from that computer once it has sent its changes."
                : personName + " gets " + LastPartOf(path) + ". It lands on that computer at its next check (within a minute or two).");
    }

    // Takes every part of a company folder away from one computer at once,
    // leaving its other folders alone.
    internal bool TakePartsAway(string deviceId, string personName, string companyPath,
                                IReadOnlyList<string> parts)
    {
        // Unlike ApplySubTick, this reports through Say and ShowAddMessage rather than only the
        // tick message.
        if (!IsManager())
        {
            Say("Only an admin or the owner can make changes.");
            return false;
        }
        var store = TickStore;
        if (store is null || !store.CanWrite)
        {
            // A missing or read-only store returns false with no message.
            return false;
        }
        AccessRead read;
        try
        {
            read = store.Read();
        }
        catch
        {
            read = AccessRead.Unreadable;
        }
        if (!read.CanRemove)
        {
            ShowAddMessage("The access list cannot be read in full right now, so nothing was taken away.", true);
            return false;
        }
        // The normalized id is used both to read the current roots and to save the new ones.
        var device = FloSyncAccess.NormalizeDevice(deviceId);
        var roots = read.List.Roots(device);
        // Only this computer's roots under companyPath are taken. When there are none, nothing is
        // asked or saved.
        var before = SubFolderTicks.PartsOf(roots, companyPath);
        if (before.Count == 0)
        {
            return false;
        }
        // The roots kept are the others, compared ignoring case. For example, roots A, C\X and C\Y
        // with parts C\X and C\Y leave [A].
        var ask = roots.Where(r => !before.Any(x => string.Equals(x, r, StringComparison.OrdinalIgnoreCase))).ToList();
        if (!ConfirmRemovals(null, personName, before))
        {
            return false;
        }
        var done = SaveTicks(store, device, ask, personName + " no longer gets "
            + SubFolderTicks.PartText(companyPath, before).Replace(" only", "") + ".");
        // SaveTicks has just set _tickMessage, success or failure, and it is passed on with the
        // problem flag set when the save failed.
        ShowAddMessage(_tickMessage, !done);
        return done;
    }

    private bool SaveTicks(IAccessStore store, string deviceId, IReadOnlyList<string> roots, string done)
    {
        var site = _source?.Site;
        // The editor label is the site user with this machine's name, or the Windows user name
        // when there is no site.
        var who = site is null ? Environment.UserName : site.UserLabel + " (" + System.Environment.MachineName + ")";
        AccessSaveResult result;
        try
        {
            // Only this computer's entry is sent. The edit permission passed depends on IsManager.
            result = store.Save(new Dictionary<string, IReadOnlyList<string>>
            {
                [deviceId] = roots.ToList()
            }, who, DateTime.UtcNow, FloSyncAccess.CanEdit(IsManager()));
        }
        catch (Exception e)
        {
            // An exception from the store becomes a tick message, and false is returned.
            SetTickMessage("Could not save it: " + e.Message, true);
            return false;
        }
        if (!result.Ok)
        {
            SetTickMessage(result.Message, true);
            return false;
        }
        // The cached read is dropped so the next view reads the saved list. _historyReadUtc is set
        // back to MinValue as well.
        ForgetTickRead(null);
        _historyReadUtc = DateTime.MinValue;
        SetTickMessage("Saved. " + done, false);
        if (_source is not null)
        {
            // A full refresh runs only with a page source. Otherwise the rebuild in SetTickMessage
            // is the only update.
            RefreshAsync();
        }
        return true;
    }

    private void SetTickMessage(string text, bool problem)
    {
        _tickMessage = text;
        _tickMessageProblem = problem;
        // Every message change rebuilds the folders so the open list shows it.
        RebuildFolders(_last);
    }
}

/*
 * Builds the visual rows of the drive list and carries out the remove-for-everyone flow. AddRow
 * appends everything one drive row needs to a shared element list: an optional separator, the row
 * itself from DriveRowView, then any takeover card, set-aside, my-copy and old-copy lines, and the
 * open People or Files panel. Most of these go through Cached with a key and a fingerprint string
 * built from every value the element is drawn from. DriveRowView lays the row out as a six-column
 * grid whose clicks route to ToggleFolder or ToggleFiles. RemoveForEveryone and the dialog helpers
 * take optional override delegates, so each step can run without a real service or window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Syderio.Modules.FloSync.Services;
using Path = System.Windows.Shapes.Path;

namespace Syderio.Modules.FloSync.Views;

public sealed partial class FloSyncView : UserControl
{
    /// <summary>
    /// The caller passes the same first flag for each row of a folder; it must start true so the
    /// first row gets no separator, and this method clears it for every later row.
    /// </summary>
    private void AddRow(List<UIElement> list,
                        FloSyncSnapshot s,
                        DriveListRow row,
                        bool owner,
                        bool manager,
                        ref bool first)
    {
        // The canonical path is the one key used for the cache entries, the _files lookup and the
        // comparison with _filesOpenPath, so all three agree on one spelling.
        var rel = FloSyncAccess.CanonPath(row.RelativePath);
        if (!first)
        {
            // One hairline between rows. The first row of a folder never has one above it, so the rule stays
            // between two rows, not under their last child.
            list.Add(Cached("sep:" + rel, row.Depth.ToString(), () =>
            {
                var sep = new Border { BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = DRule };
                // Sit the rule in the middle of the gap to the next row.
                sep.Height = row.Depth == 0 ? 21 : 13;
                sep.VerticalAlignment = VerticalAlignment.Bottom;
                return sep;
            }));
        }
        // Cleared after the first row, so every following row in this run gets a hairline above
        // it.
        first = false;
        // Paths compare case-insensitively, but folder ids below compare ordinally, so ids that
        // differ only in case are different folders.
        var filesOpen = string.Equals(_filesOpenPath, rel, StringComparison.OrdinalIgnoreCase);
        var peopleOpen = row.FolderId is not null
                         && string.Equals(_openFolderId, row.FolderId, StringComparison.Ordinal);
        // A folder that was read, is empty in every way, and has no problem attached. Reason: no expand arrow
        // and no chevron for these; the arrow appeared, opened, and showed nothing.
        var nothingInside = _files.TryGetValue(rel, out var read)
                            && read.Result is { Entries.Count: 0, More: 0, Problem: null };
        var sharedHere = FilesSourceAvailable();
        // An unfinished takeover gets its own card; a folder that has finished taking over shows its line
        // on the row.
        var take = TakeoverOf(s, row.FolderId, row.Name);
        var folded = take is not null && take.EveryOnlineDone;
        var fr = row.Folder is not null ? FloSyncFolderRows.RowOf(s, row.Folder) : null;
        // For example, an empty, already-read folder that is a FloSync folder still gets an arrow
        // because fr is set; the same empty folder that is neither synced nor a finished takeover
        // gets none.
        var hasArrow = (sharedHere && !nothingInside) || folded || fr is not null;
        // The fingerprint gathers every input the row view is drawn from, including the folder
        // row's health, texts, totals, path and warning, so a change in any of them gives a
        // different fingerprint for the same "row:" key.
        var k = string.Join("|", row.Name, rel, row.Kind, row.Depth, row.Orphan, hasArrow, filesOpen, peopleOpen, owner, manager,
            folded ? take!.FoldedLine : "",
            fr is null ? "" : fr.Health + "/" + fr.StatusText + "/" + fr.ComputersText + "/" + fr.Folder.GlobalFiles
                              + "/" + fr.Folder.LocalPath + "/" + fr.SourceText + "/" + fr.Folder.Warning);
        list.Add(Cached("row:" + rel, k, () =>
            DriveRowView(row, fr, hasArrow, filesOpen, peopleOpen, owner, manager, folded ? take!.FoldedLine : null)));
        // A finished takeover folds into the row's line and normally shows no card, but the card
        // comes back while that row is open.
        if (take is not null && (!folded || filesOpen || peopleOpen)) list.Add(TakeoverCard(take, owner));
        // The owner does not see lines whose ClearKey has been cleared; everyone else sees every
        // set-aside line whatever its cleared state.
        foreach (var sa in SetAsidesOf(s, row.FolderId, owner).Where(sa => !owner || !IsLineCleared(sa.ClearKey)))
        {
            list.Add(Cached("set-aside:" + sa.FolderId + ":" + sa.DeviceId,
                            string.Join("|", sa.Line, sa.HoldingPath, sa.ListPath, sa.IsThisPc, owner, sa.ClearKey),
                            () => SetAsideLine(sa, owner)));
        }
        // My-copy lines are added as returned, without a cache key here.
        foreach (var copy in MyCopyLinesOf(row.FolderId, row.Name)) list.Add(copy);
        if (owner)
        {
            // Old-copy lines are built only for the owner and skip cleared ones the same way as
            // set-aside lines.
            foreach (var oc in OldCopiesOf(s, row.FolderId).Where(oc => !IsLineCleared(oc.ClearKey)))
                list.Add(Cached("old-copy:" + oc.FolderId + ":" + oc.DeviceId,
                                oc.Line + "|" + oc.KeptListPath + "|" + oc.ClearKey,
                                () => OldCopyLine(oc)));
        }
        // The People panel needs a folder row; a stale open id on a row without one shows nothing.
        if (peopleOpen && fr is not null) list.Add(PeoplePanel(s, fr));
        // Browse this folder alone, already in it.
        if (filesOpen) list.Add(FilesPanel(rel, row.Depth));
    }

    /// <summary>
    /// Any health not listed, including Problem, is drawn red.
    /// </summary>
    private static Brush HealthColor(FolderHealth h) => h switch
    {
        FolderHealth.UpToDate => DGreen,
        FolderHealth.Syncing => DPurpleLight,
        FolderHealth.Paused => DAmber,
        FolderHealth.NotChecked => DimTextBrush,
        _ => DRed
    };

    /// <summary>
    /// Only UpToDate and NotChecked have fixed words; every other health takes its wording from
    /// RowStatusWord.
    /// </summary>
    internal static string RowShortStatus(FolderRow fr) => fr.Health switch
    {
        FolderHealth.UpToDate => "Up to date",
        // The health could not be confirmed on this PC, so the row says so instead of claiming it is fine.
        FolderHealth.NotChecked => "Not checked here",
        _ => RowStatusWord(fr)
    };

    // One drive row as an indented nested row: one short status sentence and one colored health dot, then
    // the actions this row has.
    private UIElement DriveRowView(DriveListRow row, FolderRow? fr, bool hasArrow,
                                   bool filesOpen, bool peopleOpen,
                                   bool owner, bool manager,
                                   string? takeoverLine = null)
    {
        var open = filesOpen || peopleOpen;
        var rel = FloSyncAccess.CanonPath(row.RelativePath);
        // The Tag names the row by kind: a FloSync folder by its id, a Resilio share by its name,
        // anything else by its relative path.
        var grid = new Grid
        {
            MinHeight = row.Depth == 0 ? PopupHistoryLines : 34,
            Background = open ? RowOpen : Brushes.Transparent,
            Cursor = Cursors.Hand,
            Tag = row.Kind == DriveFolderKind.FloSync && row.FolderId is not null ? "folder-row:" + row.FolderId
                : row.Kind == DriveFolderKind.Resilio ? "resilio-share:" + row.Name
                : "drive-row:" + row.RelativePath
        };
        // Columns are indent, arrow, icon, name, status and actions; the indent grows 18 px per
        // level, so depth 2 gives 10 + 2 × 18 = 46 px.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10 + row.Depth * 18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Only a row that leads somewhere gets an arrow.
        var expand = new TextBlock
        {
            Text = hasArrow || open ? (open ? "▾" : "▸") : "",
            Foreground = DGrey,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Tag = "expand:" + row.RelativePath,
            Width = 18, TextAlignment = TextAlignment.Center,
            Background = Brushes.Transparent,
            ToolTip = !(hasArrow || open) ? null
                      : open ? "Close this folder"
                      : takeoverLine is not null ? "Show the files and the move from Resilio"
                      : "Show the files and folders inside"
        };
        // The arrow is a clickable toggle unless the row is closed and has nothing under it.
        if (hasArrow || open)
        {
            // The arrow only gets a handler when it shows a glyph, so a closed row with nothing
            // under it has no clickable toggle.
            expand.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the click handled keeps the grid's own click handler from toggling a
                // second time as the event bubbles up.
                e.Handled = true;
                // People is only for a folder a device already holds.
                if (peopleOpen && row.FolderId is not null) ToggleFolder(row.FolderId);
                else ToggleFiles(rel);
            };
        }
        Grid.SetColumn(expand, 1); grid.Children.Add(expand);

        var iconSegoe = new Path
        {
            Data = FloSyncAccessView.FolderGeometry,
            Width = 18,
            Height = 15,
            Stretch = Stretch.Uniform,
            StrokeThickness = 0.8,
            Fill = FolderFill,
            Stroke = FolderLine,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(2, 0, 0, 0),
            Opacity = row.Kind == DriveFolderKind.FloSync || row.Depth > 0 ? 1.0 : 0.7
        };
        Grid.SetColumn(iconSegoe, 2); grid.Children.Add(iconSegoe);

        var mainText = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        mainText.Children.Add(new TextBlock
        {
            Text = row.Name, Foreground = DText, FontSize = 13,
            FontWeight = row.Depth == 0 || fr is not null ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 210, Tag = "row-name"
        });
        UIElement mainCell = mainText;
        if (takeoverLine is not null)
        {
            // The move note under the name, in purple.
            var stacked = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
            stacked.Children.Add(mainText);
            stacked.Children.Add(new TextBlock
            {
                Text = takeoverLine, Foreground = DPurpleText, FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0), Tag = "takeover-line:" + (row.FolderId ?? row.Name)
            });
            mainCell = stacked;
        }
        Grid.SetColumn(mainCell, 3); grid.Children.Add(mainCell);

        // One compact status cell: the dot and a short phrase.
        var status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };
        // The status picks one case in order: on no computer, then a synced folder with dot and
        // phrase, then Resilio, then an unshared top-level row; a nested row matching none of
        // these gets an empty cell.
        if (row.Orphan)
        {
            status.Children.Add(new TextBlock { Text = "On no computer", Foreground = DAmber, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Tag = "row-status" });
        }
        else if (fr is not null)
        {
            status.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = HealthColor(fr.Health),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            status.Children.Add(new TextBlock { Text = RowShortStatus(fr), Foreground = fr.Health == FolderHealth.Problem ? DRed : DGrey,
                                                FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Tag = "row-status", MaxWidth = 130, TextTrimming = TextTrimming.CharacterEllipsis });
            // The folder's own total, from the catalog.
            var total = FloSyncFileListing.FileCountText(fr.Folder.GlobalFiles);
            // An empty total adds no text, so no gap is left after the phrase.
            if (total.Length > 0)
                status.Children.Add(new TextBlock { Text = total, Foreground = DimTextBrush, FontSize = 11.5,
                                                    Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = "row-files" });
        }
        else if (row.Kind == DriveFolderKind.Resilio)
        {
            status.Children.Add(new TextBlock { Text = "Synced by Resilio", Foreground = DimTextBrush, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Tag = "row-status" });
        }
        else if (row.Depth == 0)
        {
            status.Children.Add(new TextBlock { Text = "Not shared", Foreground = DimTextBrush, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Tag = "row-status" });
        }
        Grid.SetColumn(status, 4); grid.Children.Add(status);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // Moving a share off Resilio is offered only to the owner and only on a top-level Resilio
        // row.
        if (row.Kind == DriveFolderKind.Resilio && owner && row.Depth == 0)
        {
            // What it does is spelled out in the tooltip.
            var move = DarkButton("Move to FloSync", false, 26);
            move.ToolTip = "Resilio lets go of this folder on every computer and FloSync takes it over. Nothing moves and nothing downloads.";
            // Copied into a local so the click handler keeps this row's name.
            var share = row.Name; // the untouched on-disk name
            move.Click += (_, _) => MoveShare(share);
            actions.Children.Add(move);
        }
        // The Files button follows the same rule as the arrow, and stays while the panel is open
        // so it can be closed.
        if (hasArrow || filesOpen)
        {
            var files = DarkButton(filesOpen ? "Files ▴" : "Files ▾", filesOpen, 26);
            files.Tag = "files-button:" + rel;
            files.ToolTip = filesOpen ? "Close the files" : "The files and folders inside, like Explorer";
            files.Click += (_, e) => { e.Handled = true; ToggleFiles(rel); };
            actions.Children.Add(files);
        }
        if (fr is not null)
        {
            var people = DarkButton(peopleOpen ? "People ▴" : "People ▾", peopleOpen, 26);
            people.Tag = "people-button:" + fr.Id;
            people.ToolTip = peopleOpen ? "Close" : "Who gets this folder (" + fr.ComputersText + " online)";
            var id = fr.Id;
            people.Click += (_, e) => { e.Handled = true; ToggleFolder(id); };
            actions.Children.Add(people);
        }
        // A row on no computer is offered one clear: the folder is gone everywhere, and removing its listing
        // deletes nothing.
        if (row.Orphan && manager)
        {
            var clear = DarkButton("Clear", false, 26);
            clear.Tag = "clear:" + row.RelativePath;
            clear.ToolTip = "It is on no computer any more. Take it off every computer's list of folders. Nothing is deleted.";
            var path = row.RelativePath;
            var nm = row.Name;
            clear.Click += (_, _) => ClearRow(path, nm);
            actions.Children.Add(clear);
        }

        // What the row's menu offers.
        var more = new List<(string Text, Action Run)>();
        // Bringing in a copy needs a synced top-level folder, a non-server window and a service
        // that reports the feature available.
        if (fr is not null && !_serverWindow && _service is not null && _service.MyCopyAvailable && row.Depth == 0)
        {
            var fid = fr.Id;
            more.Add(("Bring in my copy...", () => OpenMyCopyWizard(fid)));
        }
        if (manager)
        {
            var path = row.RelativePath;
            var nm = fr?.Name ?? row.Name;
            // The delete prompt uses the folder row's name when there is one, else the on-disk row
            // name.
            more.Add(("Delete for everyone...", () => DeleteRow(path, nm)));
        }
        // The menu button is only added when at least one entry applies.
        if (more.Count > 0) actions.Children.Add(RowMenu(more.ToArray()));
        Grid.SetColumn(actions, 5); grid.Children.Add(actions);

        // A synced folder's tooltip joins path, status, computers and, when present, source;
        // nested rows that are neither synced nor Resilio get no tooltip.
        grid.ToolTip = fr is not null
            ? fr.Folder.LocalPath + "  ·  " + fr.StatusText + "  ·  " + fr.ComputersText
              + (string.IsNullOrEmpty(fr.SourceText) ? "" : "  ·  " + fr.SourceText)
            : row.Kind == DriveFolderKind.Resilio
              ? "Resilio still syncs this folder. Who gets it can be chosen once it is on FloSync."
              : row.Depth == 0
                ? (_serverWindow ? "Not shared by FloSync." : "Not shared by FloSync. Add it with “+ Add folder”.")
                : null;
        // Hover only recolours closed rows; open is captured when the row is built, so an open row
        // keeps its RowOpen background.
        grid.MouseEnter += (_, _) => { if (!open) grid.Background = DHover; };
        grid.MouseLeave += (_, _) => { if (!open) grid.Background = Brushes.Transparent; };
        // One click opens or closes: People when the folder is on a computer, otherwise the Files.
        grid.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // A click on the row opens People for a synced folder and the Files panel for any
            // other row that can open.
            if (fr is not null) ToggleFolder(fr.Id);
            else if (hasArrow || filesOpen) ToggleFiles(rel);
        };
        return grid;
    }

    // What the delete confirmation says, so unit tests can check the words the user reads before they confirm.
    internal static string RemoveQuestion(string name, int keepDays = 90) =>
        "Remove “" + name + "” for everyone?\n\n"
        + DeletedBoxText.Warning(name, keepDays)
        + "\n\nRemove it?";

    // Removes a shared folder for every computer after a confirmation. Only a manager may do this.
    internal void RemoveForEveryone(string folderId, string name)
    {
        // The manager check runs before anything else, so a non-manager never sees the
        // confirmation.
        if (!IsManager()) { ShowAddMessage("Only an admin or the owner can make changes.", true); return; }
        // Removal needs either a running source or a test override; with neither, the user is told
        // and nothing is asked.
        if (_source is null && RemoveFolderOverride is null) { ShowAddMessage("FloSync is not running on this PC.", true); return; }
        var days = BoxKeepDays();
        if (!Confirm("remove:" + name, RemoveQuestion(name, days))) return;
        // The override, when set, is used instead of the source; the source is only called when
        // the override is null.
        var result = RemoveFolderOverride?.Invoke(folderId) ?? _source!.RemoveFolderForEveryone(folderId, true);
        ShowAddMessage(result.Ok ? DeletedBoxText.Deleted(name, days) : result.Message, !result.Ok);
        // Closes the People panel only if it belonged to the removed folder and the removal
        // succeeded.
        if (result.Ok && string.Equals(_openFolderId, folderId, StringComparison.Ordinal)) _openFolderId = null;
        // Resetting the read time to the earliest possible value makes any age check on the drive
        // rows see them as old, so the refresh below reads them again even after a failure.
        _driveRowsReadUtc = DateTime.MinValue;
        RefreshAsync();
    }

    // Everything the delete click shows, injectable so the unit tests cover the paths no App or service instance exists
    internal Func<string, FloSyncDeletePlan>? DeletePlanOverride { get; set; }
    /// <summary>
    /// Each override below replaces one step of the delete flow: the choice dialog, the danger
    /// question, and the delete, stop-syncing and clear calls.
    /// </summary>
    internal Func<FloSyncDeletePlan, FloSyncDeleteChoice>? ChooseDeleteOverride { get; set; }
    internal Func<string, bool>? ConfirmDangerOverride { get; set; }
    internal Func<string, FolderAddResult>? DeleteOverride { get; set; }
    internal Func<string, FolderAddResult>? StopSyncingOverride { get; set; }
    internal Func<string, FolderAddResult>? ClearOverride { get; set; }
    /// <summary>
    /// Holds the last danger question asked, recorded even when an override answers it or no dialog
    /// can be shown.
    /// </summary>
    internal string? LastDangerText { get; private set; }

    /// <summary>
    /// An override wins; with no app able to show dialogs the choice is logged and treated as
    /// Cancel, so nothing is deleted.
    /// </summary>
    private FloSyncDeleteChoice ChooseDelete(FloSyncDeletePlan plan)
    {
        if (ChooseDeleteOverride is not null) return ChooseDeleteOverride(plan);
        if (!CanShowDialogs)
        {
            // WarnLog is dereferenced without a null check on this path.
            WarnLog!("[FloSync] delete choice not shown (no running Syderio app): " + plan.Path);
            return FloSyncDeleteChoice.Cancel;
        }
        return FloSyncDeleteDialogs.Choose(Window.GetWindow(this), plan.Name, plan.StopRefusal);
    }

    /// <summary>
    /// The question is stored before any branch, so LastDangerText always reflects the most recent
    /// call.
    /// </summary>
    private bool ConfirmDanger(string title, string question, string yesText, string? small = null)
    {
        LastDangerText = question;
        if (ConfirmDangerOverride is not null) return ConfirmDangerOverride(question);
        if (!CanShowDialogs)
        {
            // Without a way to show the dialog the question is logged and answered no, which
            // cancels the dangerous step.
            WarnLog!("[FloSync] delete question not shown (no running Syderio app): " + question);
            return false;
        }
        return FloSyncDeleteDialogs.ConfirmDanger(Window.GetWindow(this), title, question, yesText, small);
    }
}

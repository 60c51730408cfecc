/*
 * Builds the system-folder and "moved from Resilio" parts of the FloSync view as WPF elements and
 * handles their buttons and links. The system-folder card reads a cached switch and per-area state
 * from the system root, shows each area and the computers that block the move, and writes a
 * changed switch back through SetSystemSwitch. SetSystemSwitch then forces a re-read and rebuilds
 * the view from the last snapshot. The takeover helpers pick a folder's takeover record, old
 * copies and set-aside entries out of the snapshot and render lines whose links open lists or
 * folders or hide a line. Hidden lines live in a key set that is reloaded from disk on a timer and
 * updated by ClearLine, and several test properties can replace the dialogs, the clock, the paths
 * and shell opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views
{
    public sealed partial class FloSyncView : UserControl
    {
        /// <summary>
        /// Returns null, meaning no lookup at all, for trial folders, sub ids, or when TickReadNow
        /// gives nothing. Otherwise it returns a function that maps a device id to the parts of
        /// this folder's relative path under that device's roots, or to null when the device is in
        /// the removed list. The list and the removed set are captured here, so later reads do not
        /// change a function that has already been returned.
        /// </summary>
        private Func<string, IReadOnlyList<string>?>? PartsLookup(
            FloSyncFolderView folder)
        {
            if (folder.IsTrial || AccessApply.IsSubId(folder.Id)) return null;
            AccessRead ra = TickReadNow();
            if (ra is null) return null;
            AccessList list = ra.List;
            IReadOnlyList<FloSyncRemovedPc>? removed = _last?.RemovedPcs;
            return id => RemovedPcs.IsRemoved(removed, id)
                ? null
                : SubFolderTicks.PartsOf(list.Roots(FloSyncAccess.NormalizeDevice(id)), folder.RelativePath);
        }

        /// <summary>
        /// Canonicalizes the path and keeps the text after its last backslash, or the whole
        /// canonical text when there is none. For example, "A\B\C" gives "C". A canonical path
        /// ending in a backslash gives an empty string.
        /// </summary>
        private static string LastPartOf(string path)
        {
            string canon = FloSyncAccess.CanonPath(path);
            int cut = canon.LastIndexOf('\\');
            return cut >= 0 ? canon.Substring(cut + 1) : canon;
        }

        /// <summary>Raiz do sistema (testes).</summary>
        internal string? SystemRootOverride { get; set; }

        /// <summary>
        /// The test override wins when it is set. Otherwise the root is derived from the server
        /// root in a server window and from the desktop root everywhere else.
        /// </summary>
        private string SystemRootHere() =>
            SystemRootOverride
            ?? SyderioSystemLayout.SystemRoot(_serverWindow
                ? CompanyDrive.Current.ServerRoot : CompanyDrive.Current.DesktopRoot);

        /// <summary>Releitura do estado do sistema, com cache curto.</summary>
        private void ReadSystemState(bool force = false)
        {
            // Skips the read while the last one is under 10 seconds old. The second test treats a
            // last-read time in the future, as after a clock change, as stale. Passing force
            // bypasses both tests.
            if (!force && DateTime.UtcNow - _systemReadUtc
                < TimeSpan.FromSeconds(10) && DateTime.UtcNow >= _systemReadUtc) return;
            string root = SystemRootHere();
            try
            {
                // If ReadSwitch succeeds and a later ReadState throws, the switch is updated but
                // the area list keeps its previous value.
                _systemSwitch = SyderioAreaFiles.ReadSwitch(root);
                _systemAreas = SyderioSystemLayout.MoveOrder
                    .Select(a => SyderioAreaFiles.ReadState(root, a)).ToList();
            }
            catch { /* fica o que já havia */ }
            // The stamp moves even after a failed read, so a failure is not retried for another 10
            // seconds unless forced.
            _systemReadUtc = DateTime.UtcNow;
        }

        /// <summary>Linha de uma área.</summary>
        internal static string AreaLine(SyderioAreaStatus s)
        {
            // Known areas get fixed labels; any other value falls back to the enum name.
            string what = s.Area switch
            {
                SyderioArea.Reports => "Reports",
                SyderioArea.Lists => "Projects, staff and assignment lists",
                SyderioArea.People => "Each person's planner and capture settings",
                SyderioArea.FloSync => "FloSync's own instructions",
                _ => s.Area.ToString(),
            };
            // The first matching arm wins. A Moved area with both ArchivedUtc and SettledUtc set
            // therefore reads "moved, old copy archived", and any stage other than Moving or Moved
            // reads "still in General".
            string state = s.Stage switch
            {
                SyderioAreaStage.Moving => "being moved now",
                SyderioAreaStage.Moved when s.ArchivedUtc is not null
                    => "moved, old copy archived",
                SyderioAreaStage.Moved when s.SettledUtc is not null
                    => "moved, every computer follows",
                SyderioAreaStage.Moved => "moved, computers are following",
                _ => "still in General",
            };
            // For example, Reports, Moved, settled and not archived gives "Reports: moved, every
            // computer follows".
            return $"{what}: {state}";
        }

        private UIElement BuildSystemFolderCard(FloSyncSnapshot s)
        {
            // Uses the cached read, so the area lines and buttons can be up to 10 seconds old.
            ReadSystemState();
            var body = new StackPanel { Margin = new Thickness(14, 10, 14, 10), Tag = "system-folder" };
            body.Children.Add(Line(
                "Syderio keeps its own files in General\\SydeRio. When you switch this on, the " +
                "server moves them into a hidden Syderio System folder, one part at a time. Nothing " +
                "is deleted: the old copy stays in General as an archive, and " +
                "General\\SydeRio\\Installer always keeps an up to date installer.", DGrey, "system-intro"));
            foreach (SyderioAreaStatus a in _systemAreas)
                body.Children.Add(Line(AreaLine(a), a.Stage == SyderioAreaStage.Moved ? DGreen : DGrey,
                    "system-area"));
            // The blocking list is computed once per build. Every click handler below passes this
            // build's count, not a fresh one.
            IReadOnlyList<string> blocking = SyderioSystemHealth.BlockingNames(s, DateTime.UtcNow);
            body.Children.Add(blocking.Count == 0
                ? Line("Every computer is on Syderio 4.0.39 (server 1.0.42) or newer.", DGreen, "system-blocking")
                : Line("Not on Syderio 4.0.39 yet: " + string.Join(", ", blocking) +
                    ". Update them, remove an old one from the network (click it on the ring), or " +
                    "move anyway: they update from General when they are next used.",
                    DAmber, "system-blocking"));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // The label and primary style follow the current switch. Starting asks for
            // confirmation; stopping does not.
            Button toggle = DarkButton(_systemSwitch.Enabled ? "Stop moving" : "Start moving",
                primary: !_systemSwitch.Enabled, height: 26);
            toggle.Tag = "system-toggle";
            // The handler reads _systemSwitch when clicked, not when built, and the
            // with-expression copies it with only Enabled flipped.
            toggle.Click += (_, _) => SetSystemSwitch(
                _systemSwitch with { Enabled = !_systemSwitch.Enabled }, confirm: !_systemSwitch.Enabled,
                blocking: blocking.Count);
            row.Children.Add(toggle);
            // Offered only while moving is on and some computers block. Confirmation is asked only
            // when turning MoveAnyway on.
            if (_systemSwitch.Enabled && blocking.Count > 0)
            {
                Button anyway = DarkButton(_systemSwitch.MoveAnyway ? "Wait for them" : "Move anyway",
                    height: 26);
                anyway.Tag = "system-anyway";
                anyway.Margin = new Thickness(10, 0, 0, 0);
                anyway.Click += (_, _) => SetSystemSwitch(
                    _systemSwitch with { MoveAnyway = !_systemSwitch.MoveAnyway }, confirm: !_systemSwitch.MoveAnyway,
                    blocking: blocking.Count);
                row.Children.Add(anyway);
            }
            // False for an empty area list. Every area must be Moved and also have SettledUtc.
            bool allMoved = _systemAreas.Count > 0
                && _systemAreas.All(a => a.Stage == SyderioAreaStage.Moved && a.SettledUtc is not null);
            // Shown only once everything has settled and Archive is still off. No button on this
            // card turns Archive back off.
            if (_systemSwitch.Enabled && allMoved && !_systemSwitch.Archive)
            {
                Button arch = DarkButton("Archive the old copy", height: 26);
                arch.Tag = "system-archive";
                arch.Margin = new Thickness(10, 0, 0, 0);
                arch.Click += (_, _) => SetSystemSwitch(
                    _systemSwitch with { Archive = true }, confirm: true, blocking: blocking.Count);
                row.Children.Add(arch);
            }
            body.Children.Add(row);
            // A missing By shows as "?".
            if (_systemSwitch.ChangedUtc is not null)
                body.Children.Add(Line($"Last changed by {_systemSwitch.By ?? "?"}, " +
                    FloSyncText.When(_systemSwitch.ChangedUtc.Value) + ".", DimTextBrush, "system-changed"));
            // Set by SetSystemSwitch after a failed save; an empty message adds no line.
            if (_systemMessage.Length > 0)
                body.Children.Add(Line(_systemMessage, DAmber, "system-message"));
            return DarkCard(body);
        }

        /// <summary>
        /// The steps run in order: optional confirmation, then saving a stamped copy, then setting
        /// the message, then a forced re-read and a rebuild.
        /// </summary>
        internal void SetSystemSwitch(SyderioMoveSwitch wanted, bool confirm, int blocking)
        {
            if (confirm)
            {
                // The question follows which flag is being turned on. Archive is checked first,
                // then MoveAnyway, and anything else gets the start text. For example, with
                // MoveAnyway going from false to true and Archive unchanged, the move-anyway text
                // with the blocking count is shown.
                string question = wanted.Archive && !_systemSwitch.Archive
                    ? "Move the old General\\SydeRio parts into a dated archive folder? Nothing is deleted."
                    : wanted.MoveAnyway && !_systemSwitch.MoveAnyway
                        ? $"{blocking} computer(s) are not on release 4.0.39 yet. They keep writing into General " +
                          "and the server keeps picking that up, but they cannot follow. Move anyway?"
                        : "Start moving Syderio's own files into the hidden Syderio System folder? " +
                          "The server does it one part at a time, starting with the reports.";
                // Any answer other than Yes returns before anything is written.
                if (Say(question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
            // The saved copy is stamped with the current user name and UTC time. The last argument
            // is true for the owner or in the server window.
            bool wrote = SyderioAreaFiles.SaveSwitch(SystemRootHere(), wanted with
            {
                By = Environment.UserName,
                ChangedUtc = DateTime.UtcNow,
            }, IsOwner() || _serverWindow);
            // The message is cleared on success and otherwise stays until the next call.
            _systemMessage = wrote ? ""
                : "The switch could not be saved: the Syderio System folder is not on this computer " +
                  "yet, or you are not the owner.";
            // The forced re-read makes the card show the saved, or unchanged, switch at once
            // instead of the cached one.
            ReadSystemState(force: true);
            Build(_last);
        }


        /// <summary>Texto visível da mensagem da pasta assumida, para teste.</summary>
        internal string TakeoverMessageText => _takeoverMessage.Visibility != Visibility.Visible
            ? "" : _takeoverMessage.Text;

        /// <summary>Teste: confirmação automática e o texto realmente mostrado.</summary>
        internal Func<string, bool>? ConfirmOverride { get; set; }
        /// <summary>
        /// Set by Confirm before any answer is taken, so tests see the text even when
        /// ConfirmOverride decides.
        /// </summary>
        internal string? LastConfirmText { get; private set; }

        /// <summary>Pasta assumida: pelo id, senão pelo nome.</summary>
        private static TakeoverFolderView? TakeoverOf(FloSyncSnapshot? s, string? folderId,
            string name)
        {
            // Returns null when there is no snapshot, no takeover data, or the takeover data is
            // empty.
            TakeoverSnapshot? t = s?.Takeover;
            if (t is null || t.IsEmpty) return null;
            // An ordinal id match wins. The case-insensitive name match is used when no id match
            // is found, including when folderId is null.
            return t.Folders.FirstOrDefault(f => folderId is not null
                    && string.Equals(f.FolderId, folderId, StringComparison.Ordinal))
                ?? t.Folders.FirstOrDefault(f => string.Equals(f.Name, name,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Cópias antigas desta pasta.</summary>
        private static IReadOnlyList<OldCopyView> OldCopiesOf(FloSyncSnapshot? s, string? folderId)
        {
            // Returns an empty list when there is no id or no takeover data.
            if (folderId is null || s?.Takeover is null) return Array.Empty<OldCopyView>();
            return s.Takeover.OldCopies
                .Where(o => string.Equals(o.FolderId, folderId, StringComparison.Ordinal))
                .ToList();
        }

        /// <summary>Deixados de lado desta pasta; sem ser dono, só os
        /// deste computador.</summary>
        internal static IReadOnlyList<SetAsideView> SetAsidesOf(FloSyncSnapshot? s,
            string? folderId, bool owner)
        {
            // Non-owners see only this computer's entries for the folder; owners see every entry
            // for it.
            if (folderId is null || s?.Takeover is null) return Array.Empty<SetAsideView>();
            return s.Takeover.SetAsides
                .Where(a => string.Equals(a.FolderId, folderId, StringComparison.Ordinal)
                         && (owner || a.IsThisPc))
                .ToList();
        }

        /// <summary>Teste: abertura de uma lista guardada.</summary>
        internal Action<string>? OpenKeptListOverride { get; set; }
        /// <summary>Teste: abertura da pasta dos deixados de lado.</summary>
        internal Action<string>? OpenSetAsideFolderOverride { get; set; }

        /// <summary>Arquivo onde ficam as linhas tiradas da lista
        /// (testes apontam um caminho só deles; em produção, vazio).</summary>
        internal string? ClearedLinesPathOverride { get; set; }
        /// <summary>Teste: relógio da visão.</summary>
        internal Func<DateTime>? ClearedLinesNowOverride { get; set; }

        /// <summary>
        /// The test clock replaces UtcNow both for reading and for clearing keys.
        /// </summary>
        private DateTime ClearedNow() => ClearedLinesNowOverride?.Invoke() ?? DateTime.UtcNow;

        private bool IsLineCleared(string key)
        {
            DateTime now = ClearedNow();
            // The keys are reloaded when never loaded, when the clock has gone back before the
            // last read, or when older than ClearedKeysEvery. Otherwise the cached set is reused.
            if (_clearedKeys is null || now < _clearedKeysReadUtc
                || now - _clearedKeysReadUtc > ClearedKeysEvery)
            {
                _clearedKeys = FloSyncClearedLines.Load(now, ClearedLinesPathOverride);
                _clearedKeysReadUtc = now;
            }
            return _clearedKeys.Contains(key);
        }

        private void ClearLine(string key)
        {
            // Non-owners get a message and nothing changes.
            if (!IsOwner())
            {
                ShowTakeoverMessage(
                    "Only the owner moves folders to FloSync or gives them back to Resilio", problem: true);
                return;
            }
            DateTime now = ClearedNow();
            bool saved = FloSyncClearedLines.Clear(key, now, ClearedLinesPathOverride);
            // After saving, the set is reloaded and the key is added in memory anyway, so the line
            // hides even when the save failed. Resetting the stamp keeps this set until the next
            // refresh is due.
            _clearedKeys = FloSyncClearedLines.Load(now, ClearedLinesPathOverride);
            _clearedKeys.Add(key);
            _clearedKeysReadUtc = now;
            if (!saved)
                ShowTakeoverMessage(
                    "The line is hidden, but Syderio could not remember that for the next time.", problem: true);
            Apply();
        }

        /// <summary>
        /// Adds a purple hyperlink whose click runs the action. The link is returned so callers can
        /// set its tooltip.
        /// </summary>
        private static Hyperlink AddLink(TextBlock tb, string text, string tag, Action click)
        {
            var link = new Hyperlink(new Run(text))
            {
                Foreground = DPurpleText,
                Tag = tag,
            };
            link.Click += (_, _) => click();
            tb.Inlines.Add(link);
            return link;
        }

        private void OpenListFile(string path)
        {
            // The test override replaces shell opening completely.
            if (OpenKeptListOverride is not null) { OpenKeptListOverride(path); return; }
            try
            {
                // With UseShellExecute the path opens in the app associated with it. A failure
                // only shows the exception text.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowTakeoverMessage("The list could not be opened: " + ex.Message, problem: true);
            }
        }

        private void OpenSetAsideFolder(string path)
        {
            bool exists;
            // The path counts as present only when it is fully qualified and exists, and any
            // exception from these checks counts as missing. The check runs before the test
            // override, so tests also need a real folder.
            try { exists = System.IO.Path.IsPathFullyQualified(path)
                && System.IO.Directory.Exists(path); }
            catch { exists = false; }
            if (!exists)
            {
                ShowTakeoverMessage(
                    "The folder with the set-aside files is not there (yet): " + path, problem: true);
                return;
            }
            if (OpenSetAsideFolderOverride is not null) { OpenSetAsideFolderOverride(path); return; }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                ShowTakeoverMessage("The folder could not be opened: " + ex.Message + " (" + path + ")", problem: true);
            }
        }

        private UIElement OldCopyLine(OldCopyView oc)
        {
            // The tag joins the folder and device ids after "old-copy:".
            var tb = new TextBlock
            {
                FontSize = 12, Foreground = DAmber, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(46, 2, 14, 6),
                Tag = $"old-copy:{oc.FolderId}:{oc.DeviceId}",
                ToolTip = "This computer was not given " + oc.FolderName + ". FloSync cleared its old " +
                    "copy; the files it kept are only on that computer or differ from the server's " +
                    "copy. A person decides what happens with them.",
            };
            tb.Inlines.Add(new Run(oc.Line));
            // "see list" appears only when a kept-list path exists. Clear is always shown here,
            // but ClearLine refuses non-owners.
            if (oc.KeptListPath.Length > 0)
            {
                tb.Inlines.Add(new Run(" ("));
                string path = oc.KeptListPath;
                AddLink(tb, "see list", "see-list", () => OpenListFile(path));
                tb.Inlines.Add(new Run(")"));
            }
            tb.Inlines.Add(new Run(" - "));
            string key = oc.ClearKey;
            AddLink(tb, "Clear", "clear", () => ClearLine(key)).ToolTip =
                "Hides this line on this computer. Nothing is deleted, and the line comes back if " +
                "this computer's result changes.";
            return tb;
        }

        private UIElement SetAsideLine(SetAsideView sa, bool owner)
        {
            var tb = new TextBlock
            {
                FontSize = 12, Foreground = DAmber, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(46, 2, 14, 6),
                Tag = $"set-aside:{sa.FolderId}:{sa.DeviceId}",
                ToolTip = "Files of " + sa.FolderName + " on " + sa.PcName + " that differed from " +
                    "the source, or were only on that computer, were moved to a holding place outside " +
                    "the drive. FloSync deleted nothing. A person decides what happens with them.",
            };
            // A separator is added before each optional part, so the parts follow the line text
            // joined by " - ". For example, with holding and list present and no owner, the line
            // reads "text - Open folder - See list".
            void AppendSeparator() => tb.Inlines.Add(new Run(" - "));
            tb.Inlines.Add(new Run(sa.Line));
            string holding = sa.HoldingPath, list = sa.ListPath;
            if (holding.Length > 0)
            {
                AppendSeparator();
                // Only this computer's holding folder can be opened; for other computers the path
                // is shown as plain text.
                if (sa.IsThisPc)
                    AddLink(tb, "Open folder", "open-folder", () => OpenSetAsideFolder(holding));
                else
                    tb.Inlines.Add(new Run("(on that computer: " + holding + ")"));
            }
            if (list.Length > 0)
            {
                AppendSeparator();
                AddLink(tb, "See list", "see-list", () => OpenListFile(list));
            }
            // Clear is offered only to the owner here.
            if (owner)
            {
                AppendSeparator();
                string key = sa.ClearKey;
                AddLink(tb, "Clear", "clear", () => ClearLine(key)).ToolTip =
                    "Hides this line on this computer. Nothing is deleted, and the line comes back if " +
                    "this computer's result changes.";
            }
            return tb;
        }

        /// <summary>Cartão "Movida do Resilio": estado por computador, mais os
        /// botões de concluir e de devolver (só o dono).</summary>
        private UIElement TakeoverCard(TakeoverFolderView f, bool owner)
        {
            var body = new StackPanel
            {
                Margin = new Thickness(14, 8, 14, 10),
                Tag = $"takeover-folder:{f.FolderId}",
            };

            // The heading goes in the star column and the owner buttons in the auto column at the
            // right.
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var head = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            head.Children.Add(new TextBlock
            {
                Text = "Moved from Resilio",
                Foreground = DPurpleText, FontSize = 11, FontWeight = FontWeights.SemiBold,
            });
            head.Children.Add(new TextBlock
            {
                Text = f.Summary, Foreground = DGrey, FontSize = 12,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
            });
            top.Children.Add(head);
            if (owner)
            {
                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                };
                // Id and name are copied to locals for the click handlers.
                string id = f.FolderId, nm = f.Name;
                // Finish appears only when everyone is done, while Give back is always shown to
                // the owner.
                if (f.EveryoneDone)
                {
                    Button finish = DarkButton("Finish the move", primary: true, height: 26);
                    finish.Tag = $"takeover-finish:{id}";
                    finish.ToolTip = "Every computer that gets the folder is done. The move's records go and it becomes a normal FloSync folder (no way back to Resilio).";
                    finish.Margin = new Thickness(0, 0, 8, 0);
                    finish.Click += (_, _) => FinishMove(id, nm);
                    buttons.Children.Add(finish);
                }
                Button give = DarkButton("Give back to Resilio", height: 26);
                give.Tag = $"takeover-giveback:{id}";
                give.Click += (_, _) => GiveBackShare(id, nm);
                buttons.Children.Add(give);
                Grid.SetColumn(buttons, 1);
                top.Children.Add(buttons);
            }
            body.Children.Add(top);

            // One row per computer. It is red on a problem, normal text when online and a member,
            // and grey otherwise.
            foreach (TakeoverPcRow pc in f.Pcs)
            {
                body.Children.Add(new TextBlock
                {
                    Text = (pc.IsThisPc ? pc.Name + " (this PC)" : pc.Name) + ", " + pc.Text,
                    FontSize = 12, Margin = new Thickness(0, 3, 0, 0),
                    Foreground = pc.IsProblem ? DRed : (pc.Online && !pc.NotMember ? DText : DGrey),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Tag = $"takeover-pc:{pc.DeviceId}",
                    ToolTip = pc.Text,
                });
                // A hint line is added only when a hint exists.
                if (pc.ResilioHint is not null)
                {
                    body.Children.Add(new TextBlock
                    {
                        Text = pc.ResilioHint,
                        FontSize = 11.5,
                        Margin = new Thickness(14, 1, 0, 0),
                        Foreground = DAmber, TextWrapping = TextWrapping.Wrap,
                        Tag = $"takeover-resilio:{pc.DeviceId}",
                        ToolTip = "In Resilio on that computer: right-click the folder, Remove, " +
                            "and keep the files (never \"delete files\", never \"from all devices\"). " +
                            "FloSync keeps Resilio's \"ignore everything\" list in place until then.",
                    });
                }
            }

            // Conflitos mantidos: até 20, o resto por contagem; o caminho
            // completo fica no tooltip da linha.
            if (f.Clashes.Count > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "Kept as copies (both versions are in the folder)",
                    Foreground = DGrey, FontSize = 11, Margin = new Thickness(0, 10, 0, 2),
                });
                // At most 20 lines are shown; for example, 23 clashes give 20 lines plus "and 3
                // more".
                foreach (TakeoverClashView c in f.Clashes.Take(20))
                    body.Children.Add(new TextBlock
                    {
                        Text = $"{c.PcName} {System.IO.Path.GetFileName(c.Renamed)}",
                        Foreground = DText, FontSize = 12, ToolTip = c.Renamed,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 1, 0, 1),
                    });
                if (f.Clashes.Count > 20)
                    body.Children.Add(new TextBlock
                    {
                        Text = $"and {f.Clashes.Count - 20} more",
                        Foreground = DGrey, FontSize = 12,
                    });
            }

            var wrap = new Border { Background = DPanel, BorderBrush = DLine, BorderThickness = new Thickness(0, 1, 0, 0) };
            wrap.Child = body;
            return wrap;
        }

        private void ShowTakeoverMessage(string text, bool problem)
        {
            _takeoverMessage.Text = text;
            _takeoverMessage.Foreground = problem ? DRed : DGreen;
            // Empty or null text collapses the message. The colour is red for a problem and green
            // otherwise.
            _takeoverMessage.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Confirmação com o texto escolhido; em teste, a resposta vem de
        /// <see cref="ConfirmOverride"/>.
        /// </summary>
        private bool Confirm(string key, string text)
        {
            LastConfirmText = text;
            // The override gets the key, not the text.
            if (ConfirmOverride is not null) return ConfirmOverride(key);
            return Say(text, MessageBoxButton.YesNo, MessageBoxImage.Question)
                == MessageBoxResult.Yes;
        }

        internal FloSyncTakeoverWhoView? LastTakeoverWho { get; private set; }

        internal Action<FloSyncTakeoverWhoView>? TakeoverWhoHost { get; set; }
    }
}

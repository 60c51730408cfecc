/*
 * Runs the popup that opens beside a computer on the ring, and the questions asked when unticking
 * folders. A popup is a new Border that wraps either an access view or a details card. It is the
 * only child of the overlay canvas, and the computer it belongs to is kept in _popupTarget.
 * PlacePopup positions it through AccessPopupPlacement, and UpdatePopup pushes fresh name, health
 * and device state into whichever view is open. Closing goes through TryClosePopup, which asks
 * before unsaved ticks are dropped, and then HidePopup, which clears the overlay and all popup
 * state. The removal helpers each use a test override first when one is set, and only otherwise
 * show a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views
{
    public sealed partial class FloSyncView : UserControl
    {
        /// <summary>The wizard this page last opened.</summary>
        internal FloSyncBringInView LastWizard { get; private set; }

        /// <summary>Where an opened wizard is shown.</summary>
        internal Action<FloSyncBringInView> WizardHost { get; set; }

        /// <summary>Put a PC back from its popup. Only an admin or the owner may
        /// (<c>AddPcBackOverride</c> stands in for the service in tests); once it is back the popup
        /// closes and the page is read again.</summary>
        internal void AddPcBackFromPopup(FloSyncAccessView view, string id, string name)
        {
            // The check comes before any call to the service, so a refused user changes nothing,
            // and the refusal is shown inside the popup itself.
            if (!IsManager())
            {
                view?.ShowMessage("Only an admin or the owner can make changes.", true);
                return;
            }
            // The first source that gives a result wins: the test override, then the running
            // service, then a failed result. With neither an override nor a source, the user reads
            // the "not running" message.
            var result = AddPcBackOverride?.Invoke(id)
                ?? _source?.AddPcBack(id, FloSyncAccess.CanEdit(IsManager()))
                ?? new FolderAddResult(false, "FloSync is not running on this PC.", null);
            // On failure the popup stays open, so the message appears where the user clicked.
            if (!result.Ok)
            {
                view?.ShowMessage(result.Message, true);
                return;
            }
            // The card is not left on a PC folders have just come back to.
            if (view != null && ReferenceEquals(OpenAccessView, view))
            {
                HidePopup();
            }
            ShowAddMessage(result.Message, false);
            // MinValue is older than any real read time, so the history can no longer count as
            // read.
            _historyReadUtc = System.DateTime.MinValue;
            if (_source != null)
            {
                // The refresh is started but not awaited, and only when a live source exists.
                RefreshAsync();
            }
        }

        // ============================================================
        //  Opening, filling and positioning the popup
        // ============================================================

        private void OpenPopup(FloSyncAccessView view, string id, FrameworkElement anchor)
            => ShowInPopup(view, PopupHeight, "access-popup", id, anchor);

        /// <summary>Wrap any view in the computer popup and show it next to its computer,
        /// as tall as the caller asks.</summary>
        private void ShowInPopup(
            FrameworkElement view, double height, string tag, string targetId, FrameworkElement anchor)
        {
            // A new Border is built on each call, and the Tag carries the kind string the caller
            // passed in.
            _popup = new Border
            {
                Width = PopupWidth,
                Height = height,
                Child = view,
                Background = DBody,
                BorderBrush = DFrame,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Tag = tag,
                SnapsToDevicePixels = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45, Color = System.Windows.Media.Colors.Black
                }
            };
            // Clearing first keeps at most one popup on the overlay; the previous one is simply
            // dropped.
            _overlay.Children.Clear();
            _overlay.Children.Add(_popup);
            // The target is set before placing, because PlacePopup returns at once while it is
            // null.
            _popupTarget = targetId;
            PlacePopup(anchor);
            // BringIntoView may fail before the new Border has been laid out, and that failure is
            // ignored.
            try { _popup.BringIntoView(); } catch { /* laid out in the next pass only */ }
        }

        /// <summary>
        /// Machine info is only on for a known device that is a PC or the server. Phones, clouds
        /// and unknown ids get false, with no encryption and no load.
        /// </summary>
        private void SetMachineInfoOf(FloSyncAccessView view, string id, AccessTargetKind kind)
        {
            var device = _last?.Devices.FirstOrDefault(x =>
                string.Equals(x.DeviceId, id, StringComparison.OrdinalIgnoreCase));
            bool machine = device != null
                && (kind == AccessTargetKind.Pc || kind == AccessTargetKind.Server);
            view.SetMachineInfo(machine, device?.IsThisPc ?? false, device?.DriveEncryption, device?.Load);
        }

        // ============================================================
        //  The computer's details card
        // ============================================================

        /// <summary>Open a computer's details card next to it. The server's card also lists the
        /// cloud speed limits and, for the owner, every computer's drive encryption and how the
        /// server drive is shown.</summary>
        internal bool ShowDetails(string deviceId, FrameworkElement anchor = null)
        {
            // Returns false when there is no snapshot or the id is a cloud, so the caller knows no
            // card was opened.
            if (_last == null || AccessTargets.IsCloud(deviceId))
            {
                return false;
            }
            var device = _last.Devices.FirstOrDefault(x =>
                string.Equals(x.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
            // A device with an empty id is not given a card.
            if (device == null || device.DeviceId.Length == 0)
            {
                return false;
            }
            // The upper-case id becomes the popup target and is compared ordinally with an open
            // details card's id.
            string id = device.DeviceId.ToUpperInvariant();
            var access = OpenAccessView;
            if (access != null)
            {
                // If this device's access popup is already open, it is brought into view instead
                // of being replaced by a details card.
                if (string.Equals(access.DeviceId, FloSyncAccess.NormalizeDevice(id), StringComparison.Ordinal))
                {
                    _popup.BringIntoView();
                    return true;
                }
                // The access popup belongs to another device and has unsaved ticks. If the user
                // answers No, it stays open and nothing else opens.
                if (access.IsDirty && !ConfirmDiscard())
                {
                    return false;
                }
            }
            var open = OpenDetailsView;
            // The same card already being open is reused rather than rebuilt.
            if (open != null && string.Equals(open.DeviceId, id, StringComparison.Ordinal))
            {
                _popup.BringIntoView();
                return true;
            }
            var info = TargetInfo(id);
            bool server = info.HasValue && info.Value.Kind == AccessTargetKind.Server;
            var health = HealthOf(id);
            bool canOpenAccess = CanOpenAccessId(id);
            // Speed limits are only listed for the server; every other kind gets null.
            IReadOnlyList<string> speedLimits = server ? CloudSpeedLimitText.Lines(_last.Cloud) : null;
            // Only the owner on the server card sees this list. It has one row per registered
            // device, each marked whether that device is itself the server.
            List<string> fleet = server && IsOwner()
                ? DriveEncryptionFleet.Lines(_last.Devices
                    .Where(x => x.InRegistry)
                    .Select(x =>
                    {
                        var rowInfo = TargetInfo(x.DeviceId.ToUpperInvariant());
                        return DriveEncryptionFleet.RowFor(x.Name, x.DriveEncryption,
                            rowInfo.HasValue && rowInfo.Value.Kind == AccessTargetKind.Server);
                    }))
                : null;
            // It stays null unless the owner views the server and a service exists, and the setter
            // callback below has the same condition.
            bool? shownAsFloDrive = server && IsOwner() && _service != null
                ? _service.ServerDriveShownAsFloDrive()
                : (bool?)null;
            var details = new FloSyncComputerDetailsView(
                id, device.Name, server, health, device.Connected, device.IsThisPc, device.LastSeenUtc,
                canOpenAccess, speedLimits, device.DriveEncryption, device.Load, fleet, shownAsFloDrive,
                server && IsOwner() && _service != null
                    ? new Func<bool, string>(on => _service.SetServerDriveShownAsFloDrive(on, IsOwner()))
                    : null);
            // Closing the card from inside it skips the unsaved-ticks question, because a details
            // card has no ticks.
            details.CloseRequested += HidePopup;
            details.FoldersRequested += () =>
            {
                // The ring element is looked up before the card goes, and the access popup then
                // opens anchored to it.
                var element = _ring.ElementOfTarget(id);
                HidePopup();
                ShowAccess(id, element);
            };
            // The height is measured from the card's content, unlike the access popup's fixed
            // height.
            ShowInPopup(details, DetailsHeight(details), "details-popup", id, anchor);
            return true;
        }

        /// <summary>The speed limits a popup shows, as plain lines: all of them for the server,
        /// one for a cloud copy.</summary>
        internal string SpeedLimitLinesFor(AccessTargetKind kind, CloudProvider? provider)
        {
            // Without a cloud list in the snapshot there is nothing to show, for any kind.
            var cloud = _last?.Cloud;
            if (cloud == null)
            {
                return null;
            }
            if (kind == AccessTargetKind.Server)
            {
                return CloudSpeedLimitText.Block(cloud);
            }
            // A cloud copy needs its provider. A copy with no limit set shows
            // CloudBandwidthLimit.None's short text, and a provider with no copy gives null.
            if (kind == AccessTargetKind.Cloud && provider != null)
            {
                var copy = cloud.FirstOrDefault(c => c.Provider == provider.Value);
                return copy == null ? null
                    : "Speed limit: " + (copy.SpeedLimit ?? CloudBandwidthLimit.None).ShortText();
            }
            // Phones, PCs, and clouds without a provider get no speed-limit lines.
            return null;
        }

        /// <summary>
        /// Measures the card at width 378 with unlimited height, rounds up, adds 2, and clamps to
        /// 150..PopupHeight. For example, a desired height of 263.4 gives 264 + 2 = 266, if
        /// PopupHeight is at least 266. A measure that throws gives 220.
        /// </summary>
        private static double DetailsHeight(FrameworkElement view)
        {
            try
            {
                view.Measure(new Size(378, double.PositiveInfinity));
                return Math.Clamp(Math.Ceiling(view.DesiredSize.Height) + 2, 150, PopupHeight);
            }
            catch
            {
                return 220;
            }
        }

        /// <summary>
        /// Only a dirty access view asks first; a details card closes at once. Returns false when
        /// the user keeps the ticks.
        /// </summary>
        internal bool TryClosePopup()
        {
            var view = OpenAccessView;
            if (view != null && view.IsDirty && !ConfirmDiscard())
            {
                return false;
            }
            HidePopup();
            return true;
        }

        /// <summary>Ask whether to drop the ticks that are not saved.</summary>
        private bool ConfirmDiscard()
            => ConfirmDiscardOverride?.Invoke()
               ?? Say("Throw away the ticks that are not saved yet?", MessageBoxButton.YesNo, MessageBoxImage.Question)
                   == MessageBoxResult.Yes;

        /// <summary>
        /// Closes without asking anything and also clears PopupSide, so code that needs the
        /// question must go through TryClosePopup.
        /// </summary>
        private void HidePopup()
        {
            _overlay.Children.Clear();
            _popup = null;
            _popupTarget = null;
            PopupSide = null;
        }

        /// <summary>Refresh the computer showing on the popup (the health has moved on since it
        /// opened).</summary>
        private void UpdatePopup()
        {
            // Nothing is done when no popup is up, or when the target is no longer among the known
            // targets. In that case the popup stays as it was.
            if (_popup == null || _popupTarget == null)
            {
                return;
            }
            var info = TargetInfo(_popupTarget);
            if (info == null)
            {
                return;
            }
            // Null-conditional calls mean only the view type that is actually open gets updated.
            OpenAccessView?.SetTitle(info.Value.Name);
            OpenAccessView?.SetHealth(HealthOf(_popupTarget));
            if (OpenAccessView != null)
            {
                SetMachineInfoOf(OpenAccessView, _popupTarget, info.Value.Kind);
            }
            var details = OpenDetailsView;
            if (details != null)
            {
                details.SetTitle(info.Value.Name);
                details.SetHealth(HealthOf(_popupTarget));
                // Connected / up / last seen move on, so the card is told about it.
                var device = _last?.Devices.FirstOrDefault(x =>
                    string.Equals(x.DeviceId, _popupTarget, StringComparison.OrdinalIgnoreCase));
                // The lookup ignores case because _popupTarget was stored upper-cased. A device
                // that has gone leaves the card's old state in place.
                if (device != null)
                {
                    details.SetState(device.Connected, device.IsThisPc, device.LastSeenUtc);
                    details.SetEncryption(device.DriveEncryption);
                    details.SetLoad(device.Load);
                }
            }
            // Placed again with no anchor, so the computer's current ring element is used.
            PlacePopup(null);
        }

        /// <summary>
        /// Uses the given anchor if there is one, otherwise the ring's element for the target.
        /// </summary>
        private void PlacePopup(FrameworkElement anchor)
        {
            if (_popup == null || _popupTarget == null)
            {
                return;
            }
            var element = anchor ?? _ring.ElementOfTarget(_popupTarget);
            Rect bounds;
            try
            {
                // A missing element is thrown so it takes the same fallback as a failing
                // TranslatePoint.
                if (element == null) throw new InvalidOperationException("not drawn");
                // Measured in the overlay, which the popup is placed on.
                var origin = element.TranslatePoint(new Point(0, 0), _overlay);
                // Each side uses the laid-out size when there is one, then the set size, and 80
                // when neither is known.
                var size = new Size(
                    element.ActualWidth > 0 ? element.ActualWidth : (double.IsNaN(element.Width) ? 80 : element.Width),
                    element.ActualHeight > 0 ? element.ActualHeight : (double.IsNaN(element.Height) ? 80 : element.Height));
                bounds = new Rect(origin, size);
            }
            catch
            {
                Point pagePoint;
                try { pagePoint = _ringHost.TranslatePoint(new Point(0, 0), _overlay); }
                catch { pagePoint = new Point(0, 0); }
                // Fallback: a 1×1 spot 16 right and 40 down from the ring host, or from the
                // overlay origin if even that cannot be translated.
                bounds = new Rect(pagePoint.X + 16, pagePoint.Y + 40, 1, 1);
            }
            // Before the overlay has been measured, the page width or 900 is used, and a height of
            // at least 1200.
            var viewport = new Size(
                _overlay.ActualWidth > 0 ? _overlay.ActualWidth : (ActualWidth > 0 ? ActualWidth : 900),
                _overlay.ActualHeight > 0 ? _overlay.ActualHeight : Math.Max(ActualHeight, 1200));
            // Placement always reserves the full PopupHeight, also for a shorter details card. The
            // chosen side is stored in PopupSide.
            var (left, top, side) = AccessPopupPlacement.Place(
                bounds, new Size(PopupWidth, PopupHeight), viewport, 10, 8);
            Canvas.SetLeft(_popup, left);
            Canvas.SetTop(_popup, top);
            PopupSide = side;
        }

        /// <summary>A click on the page outside the popup closes it (folders unticked but not
        /// saved ask first). A click inside the popup or on a scroll bar is left alone, as is a
        /// right click on the ring or a left click on a computer. It listens on the page before
        /// anything gets at the click (a button, the search box). Escape closes it too -- only
        /// while the popup is up.</summary>
        private void HookPopupClosing()
        {
            // Runs on the preview pass, so it decides before a button or the search box handles
            // the click. The checks are made in order, and the first match ends the handler.
            PreviewMouseDown += (_, e) =>
            {
                // With no popup, or a source that is not a DependencyObject, the click goes on as
                // usual.
                if (_popup == null || !(e.OriginalSource is DependencyObject source))
                {
                    return;
                }
                // A scroll bar anywhere on the page counts, not just one inside the popup.
                if (IsInside(_popup, source) || HasAncestor<System.Windows.Controls.Primitives.ScrollBar>(source))
                {
                    return;
                }
                // A right click on the ring does not close the popup.
                if (e.ChangedButton == System.Windows.Input.MouseButton.Right && IsInside(_ring, source))
                {
                    return;
                }
                // A hit on a computer is that computer's card to show, not a close.
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left && _ring.ComputerIdOf(source) != null)
                {
                    return;
                }
                // When the user keeps unsaved ticks, the click is marked handled so it does not
                // reach what was clicked. After a real close it carries on to its target.
                if (!TryClosePopup())
                {
                    e.Handled = true;
                }
            };
            // Keeps the popup beside its computer when the overlay is resized.
            _overlay.SizeChanged += (_, _) => PlacePopup(null);
            KeyDown += (_, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Escape || _popup == null)
                {
                    return;
                }
                // Escape is consumed even when the user then keeps the popup open.
                e.Handled = true;
                TryClosePopup();
            };
        }

        /// <summary>
        /// Walks upward through visual parents, falling back to the logical parent when a visual
        /// has none. Non-visuals use logical parents only. It is true as soon as the ancestor
        /// itself is reached.
        /// </summary>
        private static bool IsInside(DependencyObject ancestor, DependencyObject d)
        {
            while (d != null)
            {
                if (ReferenceEquals(d, ancestor)) return true;
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// Unlike IsInside, a visual with no visual parent ends the walk here, with no logical
        /// fallback.
        /// </summary>
        private static bool HasAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T) return true;
                d = d is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        // ============================================================
        //  Test helpers
        // ============================================================

        /// <summary>Real mouse-down, preview tunnel and all, so a test goes through the page's
        /// own closing handler, not a second copy of its rules.</summary>
        internal void PressForTest(UIElement on, System.Windows.Input.MouseButton button = System.Windows.Input.MouseButton.Left)
        {
            // Raised as PreviewMouseDown on the element, so the event tunnels down from the page
            // and the page's own handler sees it first.
            on.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(
                System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, button)
            {
                RoutedEvent = PreviewMouseDownEvent
            });
        }

        /// <summary>Escape through the real key handler. With no popup it does nothing.</summary>
        internal void EscapeForTest()
        {
            // There is no presentation source when the page is not shown in a window.
            var source = PresentationSource.FromVisual(this);
            if (source != null)
            {
                RaiseEvent(new System.Windows.Input.KeyEventArgs(
                    System.Windows.Input.Keyboard.PrimaryDevice, source, Environment.TickCount,
                    System.Windows.Input.Key.Escape) { RoutedEvent = KeyDownEvent });
            }
            else if (_popup != null)
            {
                // With no presentation source there is nothing to route the key through,
                // so take the same branch the handler takes.
                TryClosePopup();
            }
        }

        /// <summary>Every company folder's path: from the test override, else straight from the
        /// service, else from the last snapshot.</summary>
        private IReadOnlyList<string> CompanyFolderPaths()
            => CompanyFolderPathsOverride?.Invoke()
               ?? _source?.AllCompanyFolders().Select(f => f.RelativePath).ToList()
               ?? _last?.Folders.Select(f => f.RelativePath).ToList()
               ?? new List<string>();

        /// <summary>
        /// Returns null when there is neither an override nor a source.
        /// </summary>
        private IReadOnlyList<FloSyncFolder> AccessFolderList()
            => AccessFoldersOverride != null ? AccessFoldersOverride() : _source?.AccessFolders();

        /// <summary>Every company folder for the copies check. The snapshot only knows the ones the
        /// page shows, so it is used only when the service has none to give.</summary>
        private IReadOnlyList<FloSyncFolder> CompanyFoldersForCheck()
        {
            // An empty list from the service counts as none and falls through to the snapshot.
            // Snapshot folders are built with an empty string as their fourth value.
            var all = CompanyFoldersOverride?.Invoke() ?? _source?.AllCompanyFolders();
            if (all != null && all.Count > 0)
            {
                return all;
            }
            return _last?.Folders
                   .Select(f => new FloSyncFolder(f.Id, f.Name, f.RelativePath, "")).ToList()
                   ?? new List<FloSyncFolder>();
        }

        /// <summary>
        /// Lists each company folder that is ticked in saved, unticked in work, and would then be
        /// kept in full in fewer than two places. It returns an empty list when no copies function
        /// is available.
        /// </summary>
        internal IReadOnlyList<string> FewCopiesLines(
            string target, IReadOnlyList<string> saved, IReadOnlyList<string> work)
        {
            var copiesOf = CopiesOfOverride;
            if (copiesOf == null && _source != null)
            {
                copiesOf = _source.CopiesOf;
            }
            if (copiesOf == null)
            {
                return Array.Empty<string>();
            }
            var lines = new List<string>();
            // The target's planned list stands in for its saved one, so the count shows the state
            // after saving.
            var planned = new Dictionary<string, IReadOnlyList<string>>
            {
                [FloSyncAccess.NormalizeDevice(target)] = work
            };
            foreach (var f in CompanyFoldersForCheck())
            {
                string rel = FloSyncAccess.CanonPath(f.RelativePath);
                // Only folders that are being unticked are checked: ticked before, and not ticked
                // in the work list.
                if (FloSyncAccess.StateOf(saved, rel) != AccessState.Ticked
                    || FloSyncAccess.StateOf(work, rel) == AccessState.Ticked)
                {
                    continue;
                }
                IReadOnlyList<string> has;
                try
                {
                    // A folder whose count throws is skipped rather than reported.
                    has = copiesOf(f.Id, planned);
                }
                catch
                {
                    continue;
                }
                // For example, has = [one id] gives "kept in full only in" plus that target's
                // name, and an empty list gives "nowhere". Two or more places give no line.
                if (has.Count < 2)
                {
                    lines.Add(has.Count == 0
                        ? "“" + f.Name + "” would then be kept in full nowhere."
                        : "“" + f.Name + "” would then be kept in full only in " + TargetName(has[0]) + ".");
                }
            }
            return lines;
        }

        /// <summary>
        /// Prefixes up to 12 lines with root and a backslash. With 15 lines, 12 are listed and then
        /// "and 3 more".
        /// </summary>
        private static string FolderLines(IReadOnlyList<string> lines, string root)
            => string.Join("\n", lines.Take(12).Select(l => root + "\\" + l))
               + (lines.Count > 12 ? "\nand " + (lines.Count - 12) + " more" : "");

        /// <summary>
        /// A PC gets the danger dialog, naming the single folder or the folder count, with a folder
        /// list only when there are several. Every other kind, null included, gets a Yes/No warning
        /// built from RemovalQuestion.
        /// </summary>
        private bool ConfirmRemovals(AccessTargetKind? kind, string computer, IReadOnlyList<string> lines)
        {
            if (ConfirmRemovalsOverride != null)
            {
                return ConfirmRemovalsOverride(computer, lines);
            }
            if (kind == AccessTargetKind.Pc)
            {
                return ConfirmDanger("Delete from " + computer,
                    FloSyncDeleteDialogs.OneComputerQuestion(lines.Count == 1 ? lines[0] : lines.Count + " folders", computer),
                    "Yes, delete it from " + computer,
                    lines.Count > 1 ? FolderLines(lines, DriveLabel()) : null);
            }
            return Say(RemovalQuestion(kind, computer, FolderLines(lines, DriveLabel())),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The override gets the same three values the dialog would show.
        /// </summary>
        private FloSyncDeleteChoice ChooseRemoval(string computer, IReadOnlyList<string> lines, string stopRefusal)
        {
            if (ChooseRemovalOverride != null)
            {
                return ChooseRemovalOverride(computer, lines, stopRefusal);
            }
            // With no dialogs available the choice is logged and cancelled, so nothing is deleted.
            if (!CanShowDialogs)
            {
                // Nothing can show the choice here, so the untick is cancelled rather than guessed.
                WarnLog("[FloSync] untick choice not shown (no running Syderio app): " + computer);
                return FloSyncDeleteChoice.Cancel;
            }
            // A single folder is quoted by name; several are given as a count with their list.
            string subject = lines.Count == 1 ? "“" + lines[0] + "”" : lines.Count + " folders";
            return FloSyncDeleteDialogs.ChooseForComputer(
                Window.GetWindow(this), subject, computer, stopRefusal, lines.Count > 1 ? FolderLines(lines, DriveLabel()) : null);
        }

        /// <summary>What is asked when unticking folders takes them off a phone, the server,
        /// the cloud or a computer.</summary>
        internal static string RemovalQuestion(AccessTargetKind? kind, string computer, string folderLines)
        {
            // A null kind takes the default branch, the same text a PC gets.
            switch (kind)
            {
                case AccessTargetKind.Phone:
                    return computer + " will no longer be able to open these folders. Files already downloaded on the phone stay where they are.\n\n"
                        + folderLines + "\n\nTake them away?";
                case AccessTargetKind.Server:
                    return "This stops sharing these folders with " + computer + ". The files already on the server stay there, but they are no longer kept up to date. (Only \"Delete for everyone\" moves the server's copy into its FloDrive Deleted Items.)\n\n"
                        + folderLines + "\n\nStop sharing them with the server?";
                case AccessTargetKind.Cloud:
                    return computer + " stops getting these folders. What is already in "
                        + computer + " stays there, but it is no longer kept up to date.\n\n"
                        + folderLines + "\n\nStop sending them to " + computer + "?";
                default:
                    return "This takes folders away from " + computer + ". They will be deleted from that computer, after it has sent any changes it has not sent yet. Nobody is told.\n\n"
                        + folderLines + "\n\nTake them away?";
            }
        }

        /// <summary>
        /// The folder list and the copies lines are joined into one danger question, and only "Yes,
        /// save anyway" lets the save go on.
        /// </summary>
        private bool ConfirmFewCopies(string computer, IReadOnlyList<string> copies, IReadOnlyList<string> removals)
        {
            if (ConfirmFewCopiesOverride != null)
            {
                return ConfirmFewCopiesOverride(computer, copies, removals);
            }
            string message = "This takes folders away from " + computer + ":\n\n"
                + FolderLines(removals, DriveLabel()) + "\n\nAfterwards:\n" + string.Join("\n", copies)
                + "\n\nIf that one place is lost, the files are lost. Save anyway?";
            return ConfirmDanger("Take folders away from " + computer, message, "Yes, save anyway");
        }
    }
}

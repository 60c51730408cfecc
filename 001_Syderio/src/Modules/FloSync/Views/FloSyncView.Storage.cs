/*
 * Builds the storage area of the FloSync view and the modal dialogs behind it: a per-provider
 * speed limit dialog, the add-storage picker, the network storage login form and the flow that
 * links a folder of this PC to the user's own cloud storage. The add button calls
 * AddStorageClicked, which gets a choice from a test hook or the picker window and passes it to
 * StartStorage. There, StoragePicker.Decide picks one of three connect paths or a refusal message.
 * The dialog methods log a warning and return null, or do nothing, when CanShowDialogs is false,
 * and the internal Func hooks replace single dialogs so tests can run without windows.
 * UpdatePersonal rebuilds the "My personal storage" rows only when a signature of the views
 * changes, and the internal read-only properties read state back out of the built controls through
 * Tag strings and brush identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views
{
    public sealed partial class FloSyncView : UserControl
    {
        /// <summary>
        /// Returns at once when CloudOf gives no service for the provider or IsManager() is false.
        /// The inputs are handed to a BandwidthLimitDialog, whose OnSaveClick produces
        /// limits.chosen, and svc.SetSpeedLimit is called only after that.
        /// </summary>
        internal void SetCloudSpeedLimit(CloudProvider p)
        {
            var svc = CloudOf(p);
            if (svc == null || !IsManager()) return;
            if (!CanShowDialogs)
            {
                WarnLog("[FloSync] speed limit dialog not shown (no running Syderio app)");
                return;
            }
            // The current limit fills the boxes, the time window and the checkbox, so an unchanged
            // Save starts from what is stored.
            var current = svc.SpeedLimit;
            CloudBandwidthLimit? chosen = null;

            var win = new Window
            {
                Title = CloudProviderInfo.DisplayName(p) + " speed limit",
                Width = 400,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false,
                Background = Card,
            };
            StackPanel stack = new StackPanel { Margin = new Thickness(16) };
            // The helper gets its control references as they are built, and all of them are
            // assigned before ShowDialog, so they are in place whenever Save is clicked.
            var limits = new BandwidthLimitDialog { stack = stack, win = win };

            stack.Children.Add(new TextBlock
            {
                Text = "How fast may " + CloudProviderInfo.DisplayName(p) + " sync?",
                Foreground = Ink, FontSize = 14, FontWeight = FontWeights.SemiBold,
            });
            stack.Children.Add(new TextBlock
            {
                Text = "In Mbit/s, like internet speeds (1 Mbit/s is about 125 KB a second). " +
                       "Leave a box empty for no limit. It applies from the next sync.",
                Foreground = Grey, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10),
            });

            // The boxes are in Mbit/s, but the service still stores KB/s, so convert.
            var up = limits.up = limits.AddLimitRow("Upload (Mbit/s)", current.UpKBps);
            var down = limits.down = limits.AddLimitRow("Download (Mbit/s)", current.DownKBps);

            // Window may be null, and then both time boxes start empty, which the tooltips
            // describe as all day.
            var window = current.Window;
            StackPanel timeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            timeRow.Children.Add(new TextBlock
            {
                Text = "Only between", Foreground = Ink, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            });
            var from = new TextBox
            {
                Width = 56, FontSize = 13, Margin = new Thickness(8, 0, 6, 0),
                Text = window?.From ?? "", ToolTip = "For example 07:00. Empty: all day.",
            };
            timeRow.Children.Add(from);
            timeRow.Children.Add(new TextBlock { Text = "and", Foreground = Ink, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            var to = new TextBox
            {
                Width = 56, FontSize = 13, Margin = new Thickness(6, 0, 0, 0),
                Text = window?.To ?? "", ToolTip = "For example 17:00. Empty: all day.",
            };
            timeRow.Children.Add(to);
            stack.Children.Add(timeRow);

            // Checked when no limit is set yet, so a first limit defaults to weekdays only; once a
            // limit exists it mirrors current.WeekdaysOnly.
            var weekdays = new CheckBox
            {
                Content = "Weekdays only (full speed at the weekend)",
                IsChecked = !current.IsLimited || current.WeekdaysOnly,
                Foreground = Ink, FontSize = 13, Margin = new Thickness(0, 8, 0, 0),
            };
            stack.Children.Add(weekdays);
            stack.Children.Add(new TextBlock
            {
                Text = "Outside these times it syncs at full speed.",
                Foreground = Grey, FontSize = 11, Margin = new Thickness(0, 4, 0, 0),
            });

            // Starts empty and grey, and is handed to the helper together with the other inputs.
            var error = new TextBlock { Foreground = Grey, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            stack.Children.Add(error);
            (limits.from, limits.to, limits.weekdays, limits.error) = (from, to, weekdays, error);

            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            var ok = SmallButton("Save", true);
            var cancel = SmallButton("Cancel", true);
            // IsDefault lets Enter trigger Save, and IsCancel lets Escape or Cancel close the
            // modal window with a false DialogResult, so only Save needs a handler.
            ok.IsDefault = true;
            cancel.IsCancel = true;
            ok.Click += limits.OnSaveClick;
            row.Children.Add(cancel);
            row.Children.Add(ok);
            stack.Children.Add(row);

            win.Content = stack;
            // Both conditions must hold: closing with the title bar or Cancel gives a non-true
            // result, and a true result with a null choice also stops here.
            if (win.ShowDialog() != true || (chosen = limits.chosen) == null) return;

            var result = svc.SetSpeedLimit(chosen, true);
            // The service's message is shown and the view refreshed so the new limit appears.
            Say(result.Message);
            RefreshAsync();
        }

        /// <summary>Test hook: a choice instead of the window.</summary>
        internal Func<StorageChoice?>? PickStorageOverride { get; set; }

        /// <summary>Test hook: the server address and the server login.</summary>
        internal Func<CloudCopyService, NasCredential?>? NasDetailsOverride { get; set; }

        /// <summary>Test hook: the computer through which the server gets its copy.</summary>
        internal Func<IReadOnlyList<HandoverTarget>, HandoverTarget?>? ChooseComputerOverride { get; set; }

        /// <summary>Test hook: the folder of this PC to keep in a storage of your own.</summary>
        internal Func<string?>? PersonalFolderOverride { get; set; }

        /// <summary>Test hook: the name.</summary>
        internal Func<string, string?>? PersonalNameOverride { get; set; }

        /// <summary>Test hook: after choosing a folder that already carries a link.</summary>
        internal Func<string, bool>? ConfirmUnlinkOverride { get; set; }

        /// <summary>Test hook: the rows under "My personal storage", without the card or the limit button.</summary>
        internal Func<IReadOnlyList<PersonalLinkView>>? PersonalViewsOverride { get; set; }

        /// <summary>
        /// Reads as empty while the message is collapsed, whatever Text still holds.
        /// </summary>
        internal string StorageMessageText => _storageMessage.Visibility != Visibility.Visible ? "" : _storageMessage.Text;
        /// <summary>
        /// Compares by reference with RedDark, the brush ShowStorageMessage assigns for problems,
        /// so any other brush, even an equal red, counts as no problem.
        /// </summary>
        internal bool StorageMessageIsProblem
            => _storageMessage.Visibility == Visibility.Visible && ReferenceEquals(_storageMessage.Foreground, RedDark);

        internal Button AddStorageButton => _addStorageButton;

        /// <summary>The link under "My personal storage": its name in the storage and the status.</summary>
        internal IReadOnlyList<(string Id, string Name, string Status, bool Problem)> PersonalRows
            => LogicalDescendants(_personalHost).OfType<Grid>()
                .Where(g => g.Tag is string t && t.StartsWith("personal-row:", StringComparison.Ordinal))
                .Select(g =>
                {
                    List<TextBlock> texts = LogicalDescendants(g).OfType<TextBlock>().ToList();
                    return (((string)g.Tag!).Substring("personal-row:".Length),
                            texts.ElementAtOrDefault(0)?.Text ?? "",
                            texts.ElementAtOrDefault(2)?.Text ?? "",
                            texts.ElementAtOrDefault(2)?.Foreground is { } br && ReferenceEquals(br, RedDark));
                })
                .ToList();

        internal bool PersonalSectionVisible => _personalHost.Visibility == Visibility.Visible;

        /// <summary>All elements below an element, in the logical tree.</summary>
        private static IEnumerable<object> LogicalDescendants(DependencyObject root)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                yield return child;
                if (child is DependencyObject subtree)
                    foreach (object d in LogicalDescendants(subtree)) yield return d;
            }
        }

        /// <summary>
        /// Matches the Tag "personal-unlink:" plus the id exactly and returns null when no such
        /// button exists.
        /// </summary>
        internal Button? PersonalUnlinkButton(string id)
            => LogicalDescendants(_personalHost).OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "personal-unlink:" + id));

        private void BuildStorageArea()
        {
            // An auto column for the button and a star column for the provider names, which trim
            // with an ellipsis when the row is narrow.
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Button add = SmallButton("+ Add storage", true);
            add.Margin = new Thickness(0);
            add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            add.ToolTip = "Add Google Drive, OneDrive or a network storage (Synology, NAS)";
            // The returned task is discarded; the click handler does not wait for the storage
            // flow.
            add.Click += (_, _) => _ = AddStorageClicked();
            _addStorageButton = add;
            row.Children.Add(add);

            TextBlock names = new TextBlock
            {
                Text = "Google Drive, OneDrive, Synology and other network storage",
                Foreground = LightGrey, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(names, 1);
            row.Children.Add(names);

            // Order in the host: the add row, then the message line, then the personal section.
            _storageHost.Children.Add(row);
            _storageHost.Children.Add(_storageMessage);
            _personalHost.Children.Add(new Border());
            _storageHost.Children.Add(_personalHost);
            // UpdatePersonal clears and refills the personal host whenever the view signature
            // differs from the last one.
            UpdatePersonal();
        }

        private void UpdateStorageArea()
        {
            // The storage area currently has only the personal section to refresh.
            UpdatePersonal();
        }

        private void ShowStorageMessage(string text, bool problem)
        {
            _storageMessage.Text = text;
            _storageMessage.Foreground = problem ? RedDark : Grey;
            // Empty text collapses the line, so ShowStorageMessage("", false) is the way to clear
            // it.
            _storageMessage.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal Task AddStorageClicked()
        {
            // Clears any earlier message first, so a cancelled pick leaves no old text behind.
            ShowStorageMessage("", false);
            // The test hook, when set, replaces the picker window.
            StorageChoice? choice = PickStorageOverride != null ? PickStorageOverride() : PickStorage();
            if (choice == null) return Task.CompletedTask;
            return StartStorage(choice.Option, choice.Scope);
        }

        /// <summary>Goes straight to Google or OneDrive, to asking for the details of a
        /// network storage, or says why not. Internal so the test can run it without a window.</summary>
        internal Task StartStorage(StorageOption option, StorageScope scope)
        {
            // The decision depends on IsManager(). Every step not named below falls to the default
            // branch and shows step.Message as a problem. The Provider! accesses expect Decide to
            // set a provider for the cloud and personal steps.
            StorageDecision step = StoragePicker.Decide(option, scope, IsManager());
            switch (step.Step)
            {
                case StorageStep.ConnectCompanyCloud:
                    ShowStorageMessage("", false);
                    return ConnectCloudAsync(step.Provider!.Value);
                case StorageStep.ConnectCompanyNas:
                    ShowStorageMessage("", false);
                    return ConnectNasAsync();
                case StorageStep.LinkPersonal:
                    ShowStorageMessage("", false);
                    return LinkPersonalAsync(step.Provider!.Value);
                default:
                    ShowStorageMessage(step.Message, true);
                    return Task.CompletedTask;
            }
        }

        private StorageChoice? PickStorage()
        {
            // Without a running app nothing is shown and null means no choice.
            if (!CanShowDialogs) { WarnLog("[FloSync] add storage window not shown (no running Syderio app)"); return null; }
            StorageChoice? result = null;
            Window win = NewDialog("Add storage", PopupHeight);
            var panel = new FloSyncStoragePickerPanel();
            // Setting DialogResult on a modal window closes it: true for a choice, false for a
            // null one. Closing the window any other way leaves result null.
            panel.Completed += c => { result = c; win.DialogResult = c != null; };
            win.Content = panel;
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Same window setup as the speed limit dialog: height follows the content, centred on the
        /// window that owns this view, with no taskbar button.
        /// </summary>
        private Window NewDialog(string title, double width)
        {
            return new Window
            {
                Title = title,
                Width = width,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false,
                Background = Card,
            };
        }

        /// <summary>Which computer keeps the connection running.</summary>
        private HandoverTarget? ChooseNasComputer(IReadOnlyList<HandoverTarget> targets)
        {
            // The hook, when set, replaces PickSyncingComputer; null means no computer was chosen.
            return ChooseComputerOverride != null ? ChooseComputerOverride(targets) : PickSyncingComputer(targets, CloudProvider.Nas);
        }

        /// <summary>The server details, checked against the server before they are asked for.</summary>
        private NasCredential? PromptNasDetails(CloudCopyService svc)
        {
            // Null without a running app; otherwise the result is whatever form.result holds once
            // the window closes.
            if (!CanShowDialogs) { WarnLog("[FloSync] network storage dialog not shown (no running Syderio app)"); return null; }
            NasCredential? result = null;
            bool closed = false;
            Window win = NewDialog("Add network storage", 420);
            win.Closed += (_, _) => closed = true;

            var stack = new StackPanel { Margin = new Thickness(16) };
            // The form object owns the check on OK and the result, so this method only lays out
            // controls and wires them to it.
            var form = new NasCredentialDialog { stack = stack, svc = svc, win = win };
            win.Closed += form.OnClosed;
            stack.Children.Add(new TextBlock { Text = "Network storage (Synology, NAS)", Foreground = Ink, FontSize = 14, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock
            {
                Text = "The server keeps a copy of every company folder in a folder called FloDrive"
                    + " on the share. Enter the address of the share, for example \\\\nas\\Backup.",
                Foreground = Grey, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8),
            });
            form.AddLabel("Address of the share");
            // MaxLength caps the address at 200, the user name at 128 and the password at 256
            // characters.
            TextBox address = new TextBox { FontSize = 13, Padding = new Thickness(4), MaxLength = 200 };
            stack.Children.Add(address);
            form.AddLabel("User name");
            TextBox user = new TextBox { FontSize = 13, Padding = new Thickness(4), MaxLength = 128 };
            stack.Children.Add(user);
            form.AddLabel("Password");
            PasswordBox pass = new PasswordBox { FontSize = 13, Padding = new Thickness(4), MaxLength = 256 };
            stack.Children.Add(pass);
            TextBlock status = new TextBlock { Foreground = RedDark, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            stack.Children.Add(status);
            (form.address, form.user, form.pass, form.status) = (address, user, pass, status);

            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            Button ok = SmallButton("Check and continue", true);
            var cancel = SmallButton("Cancel", true);
            ok.IsDefault = true;
            cancel.IsCancel = true;
            form.ok = ok;
            ok.Click += form.OnCheckClick;
            row.Children.Add(cancel);
            row.Children.Add(ok);
            stack.Children.Add(row);

            win.Content = stack;
            // Focus once the window is on screen. Doing it right after ShowDialog, before the
            // window is up, lands the cursor in the title bar instead of the address box.
            win.Loaded += (_, _) => address.Focus();
            win.ShowDialog();
            // Clears the typed password from the control once the dialog has closed; the
            // credential comes back only through form.result.
            pass.Clear();
            return form.result;
        }

        /// <summary>
        /// A folder of this PC, kept in the user's own cloud storage.
        /// </summary>
        internal async Task LinkPersonalAsync(CloudProvider p)
        {
            // Order of steps: choose a folder, sign in to the storage, remove an older link on the
            // same folder if the user agrees, ask for a name, then link, retrying once when the
            // name is already in use.
            string? chosen = PersonalFolderOverride != null ? PersonalFolderOverride() : PickPersonalFolder(p);
            if (chosen == null) return;
            var personal = _service?.Personal;
            // No personal service means a message and no busy state, because the try block is
            // never entered.
            if (personal is null) { Say("Personal storage is not available on this PC."); return; }
            SetBusy(true);
            try
            {
                // The storage is signed in to first (a PC already signed in is left as it is), so
                // the link below is never refused for a missing sign-in.
                var signIn = await personal.SignInAsync(p);
                if (!signIn.Ok) { Say(signIn.Message); return; }
                // Both sides are normalised the same way and compared case-insensitively, so
                // "C:\Data\" and "c:\data" match; a drive root such as "C:\" becomes "C:" on both
                // sides.
                string dir = System.IO.Path.GetFullPath(chosen).TrimEnd('\\', '/');
                // If the company shared this folder before, it still has a link here. The new one
                // would give it a second identity; it must be removed first.
                if (personal.Links.FirstOrDefault(l => string.Equals(
                        System.IO.Path.GetFullPath(l.LocalPath).TrimEnd('\\', '/'), dir, StringComparison.OrdinalIgnoreCase)) is { } existing)
                {
                    // Clears any earlier message before asking.
                    Say("");
                    // Declining ends the flow; the finally block still clears the busy state and
                    // refreshes. An empty link name is shown as "the company".
                    if (!ConfirmUnlink(p, existing,
                        "This folder was already linked to " + (existing.Name.Length == 0 ? "the company" : existing.Name) + "."))
                        return;
                    // The busy state is set again before each service call that follows a dialog.
                    SetBusy(true);
                    var unlinked = personal.Unlink(existing.Id);
                    if (!unlinked.Ok) { Say(unlinked.Message); return; }
                }
                // The suggestion is derived from the folder path; null means the user cancelled
                // naming.
                string? name = PersonalNameOverride != null
                    ? PersonalNameOverride(PersonalFolderName.Suggest(dir))
                    : PromptPersonalName(PersonalFolderName.Suggest(dir), p);
                if (name == null) return;
                SetBusy(true);
                var result = personal.Link(p, dir, name);
                // A returned link means success; the finally block refreshes the view so the new
                // row appears.
                if (result.Link != null) return;
                string? error = result.Message;
                Say(string.IsNullOrEmpty(error) ? "The storage didn't give permission for the folder." : error);
                // A name conflict is recognised only by this exact text in the service's message,
                // so changing that wording stops the retry. One retry is offered: success clears
                // the message, and failure shows the new one.
                if (!string.IsNullOrEmpty(error) && error.Contains(" is already used in your ", StringComparison.Ordinal))
                {
                    string? other = PersonalNameOverride != null
                        ? PersonalNameOverride(PersonalFolderName.Suggest(dir))
                        : PromptPersonalName(PersonalFolderName.Suggest(dir), p);
                    if (other != null)
                    {
                        SetBusy(true);
                        var retry = personal.Link(p, dir, other);
                        Say(retry.Link != null ? "" : string.IsNullOrEmpty(retry.Message) ? "The storage didn't give permission for the folder." : retry.Message);
                    }
                }
            }
            finally { SetBusy(false); RefreshAsync(); }
        }

        /// <summary>The folder of this PC to keep in a personal storage, not the company's own.</summary>
        private string? PickPersonalFolder(CloudProvider p)
        {
            // A WinForms folder dialog, disposed by the using declaration; new folders can't be
            // made from it, and null means cancelled.
            if (!CanShowDialogs) { WarnLog("[FloSync] folder picker not shown (no running Syderio app)"); return null; }
            using System.Windows.Forms.FolderBrowserDialog dialog = new()
            {
                Description = "Choose the folder of this PC to keep in your own " + CloudProviderInfo.DisplayName(p)
                    + ". It stays where it is.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false,
            };
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }

        /// <summary>
        /// The name of the folder's copy in your own storage.
        /// </summary>
        private string? PromptPersonalName(string suggestion, CloudProvider p)
        {
            // Null without a running app or when the user cancels.
            if (!CanShowDialogs) { WarnLog("[FloSync] name dialog not shown (no running Syderio app)"); return null; }
            string? result = null;
            Window win = NewDialog("Link folder", 400);
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = "Name in your " + CloudProviderInfo.DisplayName(p), Foreground = Ink, FontSize = 13, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock
            {
                Text = "The folder stays where it is. A copy is kept in a folder called FloSync"
                    + ", in this name, in your own " + CloudProviderInfo.DisplayName(p) + ".",
                Foreground = Grey, FontSize = 11, Margin = new Thickness(0, 2, 0, 8), TextWrapping = TextWrapping.Wrap,
            });
            var box = new TextBox { Text = suggestion, FontSize = 13, Padding = new Thickness(4), MaxLength = 60 };
            stack.Children.Add(box);
            var error = new TextBlock { Foreground = RedDark, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            stack.Children.Add(error);
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            var ok = SmallButton("Link", true);
            var cancel = SmallButton("Cancel", true);
            ok.IsDefault = true;
            cancel.IsCancel = true;
            ok.Click += (_, _) =>
            {
                // The name is checked against the existing links, or against none when there is no
                // personal service. The returned name, not the raw box text, becomes the result.
                string? name = PersonalRules.CheckName(box.Text, p, _service?.Personal?.Links ?? Array.Empty<PersonalLink>(), out string? why);
                // A refused name shows the reason and leaves the dialog open for another try.
                if (name == null) { error.Text = why; error.Visibility = Visibility.Visible; return; }
                result = name;
                win.DialogResult = true;
            };
            row.Children.Add(cancel);
            row.Children.Add(ok);
            stack.Children.Add(row);
            win.Content = stack;
            // Done on Loaded so focus lands in the box, and selecting all lets typing replace the
            // suggestion.
            win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            win.ShowDialog();
            return result;
        }

        /// <summary>The rows under "My personal storage", from the link and what the last sync said.</summary>
        private IReadOnlyList<PersonalLinkView> PersonalViewsNow()
            => PersonalViewsOverride != null ? PersonalViewsOverride() : _service?.Personal?.Views() ?? new List<PersonalLinkView>();

        internal void UpdatePersonal()
        {
            // The test hook, when set, replaces the service's views; no service gives an empty
            // list.
            IReadOnlyList<PersonalLinkView> views = PersonalViewsNow();
            // One line per view, for example "a|Docs|Synced|False|False", joined with newlines.
            // Any change in id, name, status, problem or syncing changes the signature; no views
            // gives "".
            string sig = string.Join("\n", views.Select(v => v.Id + "|" + v.Name + "|" + v.Status + "|" + v.Problem + "|" + v.Syncing));
            // An unchanged signature skips the rebuild, so repeated refreshes don't recreate the
            // rows.
            if (sig == _personalSig) return;
            _personalSig = sig;
            _personalHost.Children.Clear();
            // With no views the whole section is collapsed and left empty.
            _personalHost.Visibility = views.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (views.Count == 0) return;

            AddSection(_personalHost, "personal", "My personal storage", () =>
            {
                var stack = new StackPanel();
                bool first = true;
                foreach (PersonalLinkView v in views)
                {
                    // A one-pixel line goes between rows, never before the first one.
                    if (!first) stack.Children.Add(new Border { Height = 1, Background = DLine });
                    first = false;
                    stack.Children.Add(PersonalRow(v));
                }
                // The rows sit in one card with 14 below it, added as the "personal" section
                // titled "My personal storage".
                return CardBox(stack, new Thickness(0, 0, 0, 14));
            });
        }

    }
}

/*
 * Builds the WPF pieces of the dark card window: themed buttons, card borders, collapsible section
 * headings, status pills, the header, row menus and company-cloud rows. Status visuals come from a
 * FloSyncSnapshot: StateOf reduces it to a State, and BadgeName, BadgeColor and Pill turn that
 * State into an image, a colour and a label. Which sections are open is kept in _openSections,
 * which outlives refreshes, and a toggle redraws through Apply and UpdatePersonal. Setting changes
 * such as keep-all or the server copy show any error with Say and then call RefreshAsync, so the
 * controls are rebuilt from a fresh snapshot rather than trusting the click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// Building blocks of the dark card window and small drawing helpers.
/// </summary>
public sealed partial class FloSyncView
{
	internal static Button SmallButton(string text, bool enabled = true)
	{
		// Rounded button with a custom template so that it looks the same for every theme.
		var border = new FrameworkElementFactory(typeof(Border), "b");
		border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
		// TemplateBinding passes the button's own Background to the border; while the mouse is
		// over it, the hover trigger below sets the border named "b" directly, and that value
		// wins.
		border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
		border.SetValue(Border.PaddingProperty, new Thickness(12, 5, 12, 5));
		var content = new FrameworkElementFactory(typeof(ContentPresenter));
		content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
		content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		border.AppendChild(content);

		var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
		var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
		hover.Setters.Add(new Setter(Border.BackgroundProperty, ButtonHover, "b"));
		template.Triggers.Add(hover);
		var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
		// This setter has no target name, so it fades the whole button, text included, to half
		// opacity.
		disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
		template.Triggers.Add(disabled);

		var button = new Button
		{
			Content = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ink },
			Template = template,
			Background = ButtonBg,
			BorderThickness = new Thickness(0),
			Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
			IsEnabled = enabled,
			Margin = new Thickness(6, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
		};
		// WPF normally hides tooltips on disabled controls; this lets a disabled button still show
		// its tooltip.
		ToolTipService.SetShowOnDisabled(button, true);
		return button;
	}

	/// <summary>
	/// Callers that pass a margin replace the default 12-pixel bottom gap completely rather than
	/// adding to it.
	/// </summary>
	private static Border CardBox(UIElement child, Thickness? margin = null)
	{
		return new Border
		{
			Background = DBody,
			BorderBrush = DLine,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Margin = margin ?? new Thickness(0, 0, 0, 12),
			Child = child,
			SnapsToDevicePixels = true,
		};
	}

	private static TextBlock SectionLabel(string text)
	{
		return new TextBlock
		{
			Text = text.ToUpperInvariant(),
			Foreground = Label,
			FontSize = 11,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(4, 6, 0, 6),
		};
	}

	/// <summary>True when the section is open. Closed is the default (titles only).</summary>
	internal bool SectionOpen(string key) => _openSections.Contains(key);

	/// <summary>Opens or closes a section and keeps it open across refreshes.</summary>
	internal void SetSectionOpen(string key, bool open)
	{
		// Add returns false when the key is already there and Remove returns false when it is
		// absent, so a request that changes nothing returns here. For example, opening an already
		// open section does not trigger a rebuild.
		if (open ? !_openSections.Add(key) : !_openSections.Remove(key))
			return;
		// The personal list is rebuilt alone on refreshes, so drop its cached
		// picture too, or it would keep the old open/closed state.
		_personalSig = "\u0001";
		Apply();
		UpdatePersonal();
	}

	private void AddSection(Panel host, string key, string title, Func<UIElement> content)
	{
		bool open = _openSections.Contains(key);
		// ▾ marks an open section and ▸ a closed one, so the arrow in the heading always matches
		// the set.
		var heading = SectionLabel((open ? "▾ " : "▸ ") + title);
		heading.Cursor = Cursors.Hand;
		// The tag is "section:" plus the key, which tells headings apart in the visual tree.
		heading.Tag = "section:" + key;
		heading.ToolTip = open ? "Click to close" : "Click to open";
		// The handler captures open as it was when the heading was built, so each click asks for
		// the opposite of what is on screen; this relies on every toggle rebuilding the headings.
		heading.MouseLeftButtonUp += (_, e) =>
		{
			// Marking the event handled stops the click from bubbling to the parent card.
			e.Handled = true;
			SetSectionOpen(key, !open);
		};
		host.Children.Add(heading);
		// The content factory runs only for open sections, so closed sections build nothing but
		// their title.
		if (open)
			host.Children.Add(content());
	}

	private static string Speed(double bps)
		=> FloSyncText.Speed(bps);

	/// <summary>The removal a computer announced for a folder, or null when none
	/// is being prepared right now.</summary>
	internal static string RemovingText(FloSyncSnapshot? s, string deviceId, string folderId)
		=> RemovingOf(s, deviceId, folderId)?.Text();

	/// <summary>The removal a computer announced for a folder, or null.</summary>
	internal static Services.AccessHolds.HoldRemoving? RemovingOf(FloSyncSnapshot? s, string deviceId, string folderId)
	{
		if (s?.Removing == null)
			return null;
		// When no key matches, FirstOrDefault gives a default pair whose Value is null, which the
		// next line treats as no entry. Device ids are compared without regard to case.
		var device = s.Removing.FirstOrDefault(kv => string.Equals(kv.Key, deviceId, StringComparison.OrdinalIgnoreCase)).Value;
		return device == null ? null
			: device.FirstOrDefault(x => string.Equals(x.Id, folderId, StringComparison.Ordinal) && x.IsFresh(DateTime.UtcNow));
	}

	/// <summary>Why a computer is still holding a folder for the server, or null when it is not waiting.</summary>
	internal static string? WaitReasonOf(FloSyncSnapshot? s, string deviceId, string folderId)
	{
		if (s?.LettingGo == null)
			return null;
		var device = s.LettingGo.FirstOrDefault(kv => string.Equals(kv.Key, deviceId, StringComparison.OrdinalIgnoreCase)).Value;
		// The folder lookup uses the inner dictionary's own comparer, unlike the device lookup
		// above.
		return device != null && device.TryGetValue(folderId, out var wait) ? wait.Reason : null;
	}

	private static State StateOf(FloSyncSnapshot? s)
	{
		// The checks run in order: no snapshot means Starting, and a snapshot Problem means
		// Offline before the folder status is looked at.
		if (s == null)
			return State.Starting;
		if (s.Problem != null)
			return State.Offline;
		// A null status becomes empty, which matches no prefix and so ends as Syncing.
		var status = s.FolderStatus ?? "";
		if (status.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
			return State.Error;
		if (status.StartsWith("Paused", StringComparison.OrdinalIgnoreCase))
			return State.Paused;
		if (status.StartsWith("Up to date", StringComparison.OrdinalIgnoreCase))
			return State.Synced;
		// A folder that is not configured is shown as Paused, not as an error.
		if (status.StartsWith("Not configured", StringComparison.OrdinalIgnoreCase))
			return State.Paused;
		// Any other status, such as "Scanning", counts as Syncing.
		return State.Syncing;
	}

	/// <summary>
	/// Offline has no case of its own and gets the offline badge through the default branch.
	/// </summary>
	private static string BadgeName(State st) => st switch
	{
		State.Synced => "badge-synced-32.png",
		State.Starting or State.Syncing => "badge-syncing-32.png",
		State.Error => "badge-error-32.png",
		State.Paused => "badge-paused-32.png",
		_ => "badge-offline-32.png"
	};

	private static Brush BadgeColor(State st) => st switch
	{
		State.Synced => Green,
		State.Starting or State.Syncing => Purple,
		State.Error => RedDark,
		State.Paused => Amber,
		_ => LightGrey
	};

	private static (string Text, Brush Back, Brush Fore) Pill(FloSyncSnapshot? s)
	{
		var st = StateOf(s);
		return st switch
		{
			_ when s == null => ("Starting", White, PurpleDark),
			_ when s.Problem != null => ("Not running", RedDark, White),
			State.Synced => ("Up to date", White, PurpleDark),
			State.Error => ("Problem", RedDark, White),
			State.Paused => ("Paused", White, PurpleDark),
			_ => (s.FolderStatus?.StartsWith("Syncing", StringComparison.OrdinalIgnoreCase) == true ? s.FolderStatus : "Syncing", White, PurpleDark),
		};
	}

	internal static string RowStatusWord(FolderRow row)
	{
		return row.Health switch
		{
			Services.FolderHealth.Problem => "Problem",
			// A shortcut whose original moved is paused because of it, which is
			// a different thing from a user who paused the folder.
			Services.FolderHealth.Paused => Services.LinkedFolderWatch.IsMissingWarning(row.Folder.Warning) ? "Original missing" : "Paused",
			Services.FolderHealth.Syncing => Services.FloSyncFolderRows.IsSettingUp(row.StatusText) ? "Setting up"
				: row.StatusText.StartsWith("Syncing", StringComparison.OrdinalIgnoreCase) ? row.StatusText
				: "Syncing",
			_ => "",
		};
	}

	internal static (string Text, Brush Back, Brush Fore) ServerPill(FloSyncSnapshot? s)
	{
		// Order matters: no snapshot, then a snapshot Problem, then the two known warning texts,
		// and only then the folders. A single folder in Problem health turns the whole server pill
		// into "Problem".
		if (s == null)
			return ("Reading", White, PurpleDark);
		if (s.Problem != null)
			return ("Not set up", RedDark, White);
		// The warning texts are matched as exact, case-sensitive substrings, so a change in their
		// wording would stop the "Not reporting" state.
		if (!string.IsNullOrEmpty(s.Warning) && (s.Warning.Contains("FloSync on the server is not reporting right now, so what you see may be out of date.", StringComparison.Ordinal)
				|| s.Warning.Contains("has not joined FloSync", StringComparison.Ordinal)))
			return ("Not reporting", RedDark, White);
		return s.Folders.Any(f => f.Health == FolderHealth.Problem) ? ("Problem", RedDark, White) : ("Running", White, PurpleDark);
	}

	private UIElement BuildHeader(FloSyncSnapshot? s)
	{
		string pillText;
		Brush pillBack, pillFore;
		// The server window and a single computer use different pill rules, and only this flag
		// decides which one runs.
		if (_serverWindow)
		{
			(pillText, pillBack, pillFore) = ServerPill(s);
		}
		else
		{
			(pillText, pillBack, pillFore) = Pill(s);
		}

		// Three columns: the logo and the status area take their natural width, and the title gets
		// the space left between them.
		var top = new Grid { Margin = new Thickness(18, 16, 18, 16) };
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var logo = Icon("FloSync-Mark-64.png", 64, White, 14);
		logo.VerticalAlignment = VerticalAlignment.Center;
		top.Children.Add(logo);

		var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 10, 0) };
		title.Children.Add(new TextBlock { Text = "FloSync", Foreground = White, FontSize = 20, FontWeight = FontWeights.Bold });
		// The folder summary line appears only when a snapshot exists without a Problem.
		if (s != null && s.Problem == null)
			title.Children.Add(new TextBlock
			{
				Text = Services.FloSyncFolderRows.Summary(s),
				Foreground = White,
				FontSize = 12,
				FontWeight = FontWeights.SemiBold,
				TextTrimming = TextTrimming.CharacterEllipsis,
				Margin = new Thickness(0, 2, 0, 0),
				Tag = "folder-summary",
			});
		title.Children.Add(new TextBlock
		{
			Text = _serverWindow
				? "Seen from the server (" + Environment.MachineName + "). " + (IsManager() ? "You can make changes." : "Read only.")
				: Environment.UserName + " on " + Environment.MachineName,
			Foreground = WhiteDim,
			FontSize = 12,
			TextTrimming = TextTrimming.CharacterEllipsis,
			Margin = new Thickness(0, 2, 0, 0),
			Tag = "header-who",
		});
		Grid.SetColumn(title, 1);
		top.Children.Add(title);

		// On a computer the device pause wins when it is the reason everything
		// stopped; the state pill is shown again once there is something to fix.
		if (!_serverWindow && s?.Problem == null && StateOf(s) != State.Error && CurrentPause != null)
		{
			(pillBack, pillFore) = (RedDark, White);
			pillText = "Paused";
		}

		var pill = new Border
		{
			Background = pillBack,
			CornerRadius = new CornerRadius(12),
			Padding = new Thickness(12, 4, 12, 4),
			VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock { Text = pillText, Foreground = pillFore, FontSize = 12, FontWeight = FontWeights.SemiBold, Tag = "header-pill" },
		};
		var status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		var pause = BuildPauseButton();
		// BuildPauseButton may return null, in which case the status area holds only the pill.
		if (pause != null)
			status.Children.Add(pause);
		status.Children.Add(pill);
		Grid.SetColumn(status, 2);
		top.Children.Add(status);

		return new Border
		{
			Background = HeaderBrush,
			CornerRadius = new CornerRadius(10),
			Margin = new Thickness(0, 0, 0, 14),
			Child = top,
		};
	}

	/// <summary>What the On demand control shows, with the number of files already here.</summary>
	internal static string OnDemandLine(Services.OnDemandSnapshot o)
		=> o.Active ? o.Text + " · " + o.FilesOnPc + " of " + o.FilesTotal + " files on this PC" : o.Text;

	private static UIElement? BuildOnDemandSettings(FloSyncSnapshot? s) => new Border();

	private static string StatusLine(FloSyncSnapshot? s, FloSyncFolderView folder)
	{
		// Only other computers that are connected are counted, never this PC. A missing snapshot
		// gives 0, and the singular wording is used only for exactly 1.
		int connected = s?.Devices.Count(d => !d.IsThisPc && d.Connected) ?? 0;
		string machines = connected == 1 ? "1 computer connected" : connected + " computers connected";
		return folder.Status + " · " + machines;
	}

	private UIElement KeepAllSwitch(FloSyncFolderView folder)
	{
		InPlaceFolderInfo info = folder.InPlace;
		var check = new CheckBox
		{
			Content = "Keep all on this PC",
			IsChecked = info.Mode == InPlaceMode.KeepAll || info.FolderKeepAll,
			IsEnabled = !info.SwitchLocked && _service != null,
			Foreground = DGrey,
			FontSize = 12,
			Margin = new Thickness(0, 4, 0, 0),
			Tag = "keep-all:" + folder.Id,
			ToolTip = info.CloudKeepAll
				? "This PC does the cloud copy, so it keeps every file."
				: info.PcKeepAll
					? "The owner marked this PC always-keep."
					: "On: every file of this folder is kept on this PC. Off: a file is a placeholder until you open it or keep it in Explorer.",
		};
		var box = check;
		box.Click += (_, _) =>
		{
			// The window refreshes even after an error, so the box goes back to the real setting
			// if the change failed.
			string? error = _service?.SetFolderKeepAll(folder.Id, box.IsChecked == true);
			if (error != null)
				Say(error);
			RefreshAsync();
		};
		return box;
	}

	/// <summary>A flat button that stays readable inside a dark card.</summary>
	internal static Button DarkButton(string text, bool primary = false, double height = 26, bool enabled = true)
	{
		// A NaN width lets the button size itself to its text.
		var button = FloSyncAccessView.BuildButton(text, 12, new Thickness(6, 0, 0, 0), double.NaN, height, primary, new Thickness(12, 0, 12, 0));
		button.IsEnabled = enabled;
		return button;
	}

	private void ToggleComputerKeepAll(Services.FloSyncDeviceView d)
	{
		if (_source == null || !IsManager())
			return;
		// This asks for the opposite of the device's current KeepAll, so each click toggles it.
		string error = _source.SetComputerKeepAll(d.DeviceId, !d.KeepAll, true);
		if (error != null)
			Say(error);
		RefreshAsync();
	}

	private void ChangeServerCopy(Services.FloSyncFolderView folder)
	{
		if (_source == null || !IsManager())
			return;
		bool will = !folder.ServerPlaceholdersOnly;
		// Confirmation is asked only when turning placeholders-only on. Turning it off goes ahead
		// without asking.
		if (will && Say("The server will keep only placeholders of \""
				+ folder.Name + "\". A file then exists in full only on the computers that opened it and in the cloud copy. If none "
				+ "of them has it, it cannot be opened. Only do this for folders such as archives. Continue?",
				MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
			return;
		string error = _source.SetServerCopy(folder.Id, will, true);
		if (error != null)
			Say(error);
		RefreshAsync();
	}

	private static Button RowMenu(params (string Text, Action Click)[] items)
	{
		var btn = DarkButton("…");
		btn.Margin = new Thickness(8, 0, 0, 0);
		btn.MinWidth = 32;
		btn.ToolTip = "More";

		var menu = new ContextMenu();
		foreach (var (text, click) in items)
		{
			var m = new MenuItem { Header = text };
			m.Click += (_, _) => click();
			menu.Items.Add(m);
		}
		btn.ContextMenu = menu;
		// A left click opens the same context menu below the button, so the menu opens with either
		// mouse button.
		btn.Click += (_, _) =>
		{
			menu.PlacementTarget = btn;
			menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			menu.IsOpen = true;
		};
		return btn;
	}

	/// <summary>One row of the Company cloud card for a provider.</summary>
	private UIElement CloudRow(CloudCopySnapshot c, string? folderId = null)
	{
		var items = new List<(string, Action)>();
		bool manager = IsManager();
		// Menu items are offered only in a computer's window, for an installed provider that is
		// not in the middle of connecting.
		if (!_serverWindow && c.State != CloudCopyState.NotInstalled && !c.Connecting)
		{
			if (c.Allocated)
			{
				if (manager)
				{
					items.Add(("Change syncing computer...", () => ConnectCloudAsync(c.Provider, false)));
					items.Add(("Unlink company cloud...", () => UnlinkCompanyCloud(c.Provider, c.Allocation?.RunnerName ?? "the syncing computer")));
				}
			}
			else
			{
				// Connect needs manager rights; unlinking this PC does not. (The copy's suggested
				// actions are None, Connect and Disconnect, so Connect is never held back here.)
				if (manager)
					items.Add(("Connect...", () => ConnectCloudAsync(c.Provider, false)));
				// Unlinking this PC is offered whenever the copy suggests Disconnect, with or
				// without manager rights.
				if (c.Action == CloudAction.Disconnect)
					items.Add(("Unlink this PC...", () => DisconnectCloud(c.Provider)));
			}
			if (manager && (c.Allocated || c.Connected))
				items.Add(("Upload speed limit...", () => SetCloudSpeedLimit(c.Provider)));
		}

		// With no permitted actions the row gets no menu button at all.
		var menu = items.Count > 0 ? RowMenu(items.ToArray()) : null;

		bool linked = c.Linked || c.Allocated;
		// The tuple pairs the status text with a flag; without a folder id the flag is always
		// false.
		var statusWord = folderId != null ? Services.CloudCopyText.FolderStatusLine(c, folderId) : (Services.CloudCopyText.StatusLine(c), false);
		// The alert shows when the copy is linked, not in Error, and the folder line did not raise
		// its own flag.
		bool copyAlert = linked && c.State != CloudCopyState.Error && !statusWord.Item2;
		var copyDetail = c.Allocated
			? "The company shares this folder with " + c.Name + ", synced by " + (c.Allocation?.RunnerName ?? "one computer")
			: linked ? "This PC shares this folder with " + c.Name : "This PC is not linked to " + c.Name;

		// Network storage providers get their own icon; other providers use the generic cloud
		// icon.
		FrameworkElement rowIcon = Services.CloudProviderInfo.IsNetworkStorage(c.Provider)
			? FloSyncStorageIcons.Create(c.Provider, 32, 26)
			: Icon("device-cloud-48.png", 28, CardBorder, 14);
		return ComputerRow(linked, copyDetail, rowIcon,
			c.Name, copyAlert, statusWord.Item1,
			null, false, menu, (linked || c.SpeedLimit?.IsLimited == true ? c.Text + Environment.NewLine + CloudSpeedLimitText.Line(c) : c.Text),
			folderId == null ? c.State == CloudCopyState.Error : statusWord.Item2);
	}
}

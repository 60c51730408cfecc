#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Data;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Services;
using MessageBox = System.Windows.MessageBox;

namespace Syderio.Modules.AiAssistant.Views.Wizard;

/// <summary>
/// Wizard step 4 — map each purpose to a folder.
///
/// Two modes depending on whether the caller passed a <c>projectRootOnDisk</c>:
///
/// <c>Load(template, isOwner)</c> — wizard run before the project exists on disk (or about
/// to create one from a starter). Left: purpose list with per-row binding status. Right:
/// folder-tree picker. User clicks a folder, it becomes the binding for the selected
/// purpose. Folder paths are project-relative.
///
/// <c>Load(template, isOwner, projectRootOnDisk)</c> — wizard launched on an existing project.
/// Right pane switches from "starter folder tree" to "Pick folder…" — a button that opens
/// <see cref="Microsoft.Win32.OpenFolderDialog"/> at the last-picked parent or the project root.
/// The picked absolute path is converted to project-relative and bound. Picking outside the
/// project root stores the absolute path after confirmation.
///
/// Plus:
/// <list type="bullet">
/// <item><c>+ Create folder…</c> — in tree mode adds a folder to the template; in disk mode
/// creates a real folder under a picked parent and binds the selected purpose to it.</item>
/// <item>Omit toggle per purpose.</item>
/// </list>
///
/// <para>
/// <b>Outlook source for the emails purpose.</b> The emails purpose can also be linked to an
/// Outlook folder, stored as <c>OutlookSource</c> on its binding. The picker launches
/// <see cref="Modules.EmailArchive.Views.OutlookFolderPickerDialog"/>.
/// </para>
/// </summary>
public partial class Step4MapPurposes : UserControl
{
    private ProjectTemplate? _template;
    private bool _isOwner;
    private string? _projectRootOnDisk;
    private IReadOnlyList<PurposeRegistry.PurposeDef> _purposes = Array.Empty<PurposeRegistry.PurposeDef>();

    public Step4MapPurposes()
    {
        InitializeComponent();
    }

    public void Load(ProjectTemplate template, bool isOwner)
    {
        _projectRootOnDisk = null;
        LoadCore(template, isOwner);
        TreeModePane.Visibility   = Visibility.Visible;
        PickerModePane.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// On-disk-picker mode. <paramref name="projectRootOnDisk"/> is the project folder.
    /// The right pane swaps from the starter tree to a "Pick folder…" button that opens an
    /// <see cref="Microsoft.Win32.OpenFolderDialog"/> rooted at that location.
    /// </summary>
    public void Load(ProjectTemplate template, bool isOwner, string? projectRootOnDisk)
    {
        // A blank or whitespace root is treated as absent, which means the control opens in tree
        // mode.
        _projectRootOnDisk = string.IsNullOrWhiteSpace(projectRootOnDisk) ? null : projectRootOnDisk;
        // Parent memory is reset per load, so a previous project's folder isn't offered as the
        // starting point.
        _lastPickedParent  = null;
        LoadCore(template, isOwner);

        var pickerMode = _projectRootOnDisk is not null;
        TreeModePane.Visibility   = pickerMode ? Visibility.Collapsed : Visibility.Visible;
        PickerModePane.Visibility = pickerMode ? Visibility.Visible   : Visibility.Collapsed;

        if (pickerMode)
        {
            TxtPickerProjectRoot.Text = "Picking under: " + _projectRootOnDisk;
            // If the project hasn't been created on disk yet, give the user an explicit hint.
            if (!Directory.Exists(_projectRootOnDisk))
            {
                TxtPickerHint.Text =
                    "⚠ The project folder doesn't exist yet:\n" + _projectRootOnDisk
                    + "\n\nUse + Create folder to start building it, or save the override and create folders later.";
            }
        }
    }

    private void LoadCore(ProjectTemplate template, bool isOwner)
    {
        _template  = template;
        _isOwner   = isOwner;
        _purposes  = PurposeRegistry.ForStarter(template.Starter, isOwner);

        // If the starter already created folders for some purposes, pre-bind the
        // registry purposes to those folders so the user sees them as ✓ up front.
        foreach (var def in _purposes)
        {
            // Existing bindings, including omitted ones and earlier wizard choices, always win
            // over starter defaults. Only purposes with no binding at all are filled from starter
            // folders.
            if (template.Purposes.ContainsKey(def.Key)) continue;
            // If several starter folders carry the same purpose, the first one in Folders order is
            // used.
            var existingFolder = template.Folders.FirstOrDefault(f => f.Purpose == def.Key);
            if (existingFolder is not null)
            {
                // This writes into the caller's template during Load, so the defaults persist even
                // if the user never touches the row.
                template.Purposes[def.Key] = new PurposeBinding
                {
                    Path    = existingFolder.Path,
                    SetBy   = "starter-default",
                    SetAt   = DateTime.UtcNow,
                };
            }
        }

        RebuildPurposeList();
        RebuildTree();

        // Selecting row 0 fires SelectionChanged, which fills the right-hand captions. With no
        // purposes, those captions stay as they were.
        if (LstPurposes.Items.Count > 0) LstPurposes.SelectedIndex = 0;
        UpdateFooter();
    }

    private void RebuildPurposeList()
    {
        LstPurposes.Items.Clear();
        // "Required" first.
        foreach (var def in _purposes.OrderByDescending(p => p.Required))
        {
            LstPurposes.Items.Add(BuildPurposeRow(def));
        }
    }

    private ListBoxItem BuildPurposeRow(PurposeRegistry.PurposeDef def)
    {
        var hasBinding = _template is not null && _template.Purposes.ContainsKey(def.Key);
        var omitted    = hasBinding && _template!.Purposes[def.Key].Omitted;
        // Bound — a non-omitted binding exists.
        var bound      = hasBinding && !omitted;
        var path       = bound ? _template!.Purposes[def.Key].Path : "";

        // Emails row whose disk folder is set but whose Outlook folder is still missing.
        var outlookMissing = string.Equals(def.Key, "emails", StringComparison.OrdinalIgnoreCase)
            && bound
            && string.IsNullOrWhiteSpace(_template!.Purposes[def.Key].OutlookSource);

        // The order of these checks decides which marker wins: omitted, then emails missing its
        // Outlook folder, then bound, then required, then optional.
        var (marker, markerColor) = omitted         ? ("—", Color.FromRgb(0x6B, 0x72, 0x80))
            :                      outlookMissing   ? ("◐", Color.FromRgb(0xFB, 0xBF, 0x24))  // Outlook folder still missing
            :                      bound            ? ("✓", Color.FromRgb(0x10, 0xB9, 0x81))
            :                      def.Required     ? ("●", Color.FromRgb(0xF8, 0x71, 0x71))
            :                      ("○", Color.FromRgb(0x55, 0x55, 0x70));

        var markerRun = new TextBlock
        {
            Text       = marker,
            FontSize   = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(markerColor),
            VerticalAlignment = VerticalAlignment.Top,
            Margin     = new Thickness(0, 2, 8, 0)
        };

        var titleRun = new TextBlock
        {
            Text       = def.Label,
            Foreground = new SolidColorBrush(omitted ? Color.FromRgb(0x6B, 0x72, 0x80) : Colors.White),
            FontSize   = 13,
            FontWeight = def.Required ? FontWeights.SemiBold : FontWeights.Normal,
            TextDecorations = omitted ? TextDecorations.Strikethrough : null
        };

        string pathText = omitted ? "Not used in this project"
            : outlookMissing ? "Disk set — now pick the Outlook folder too (the ✉ button is red)"
            : bound ? path
            : def.Required ? "Required — pick a folder, or Omit"
            : "Optional";
        var pathRun = new TextBlock
        {
            Text = pathText,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        };

        // Role-gated purposes get this suffix on every state's text, including "Not used".
        if (def.RoleGated)
            pathRun.Text = pathRun.Text + "  •  owner-only";

        var titleStack = new StackPanel();
        titleStack.Children.Add(titleRun);
        titleStack.Children.Add(pathRun);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetColumn(markerRun, 0);
        Grid.SetColumn(titleStack, 1);

        grid.Children.Add(markerRun);
        grid.Children.Add(titleStack);

        var item = new ListBoxItem { Content = grid, Tag = def };
        return item;
    }

    private void RebuildTree()
    {
        if (_template is null) return;
        var roots = TemplateTreeBuilder.Build(_template);
        Tree.ItemsSource = roots;
    }

    // ── Events ──────────────────────────────────────────────────────────────

    private void LstPurposes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection change to nothing, for example Items.Clear during a rebuild, lands here and
        // leaves the right pane untouched.
        if (LstPurposes.SelectedItem is not ListBoxItem { Tag: PurposeRegistry.PurposeDef def })
            return;

        TxtPurposeTitle.Text = "Where do \"" + def.Label + "\" land?";
        TxtPurposeDesc.Text  = def.Description;

        if (_template?.Purposes.TryGetValue(def.Key, out var binding) == true)
        {
            if (binding.Omitted)
            {
                TxtCurrentBinding.Text = "🚫 Omitted — not used in this project. (Click Pick folder or + Create folder to re-enable.)";
                BtnOmit.Content        = "↩ Un-omit";
                BtnOmit.ToolTip        = "Re-enable this purpose — you can then pick or create a folder for it.";
            }
            else
            {
                TxtCurrentBinding.Text = _projectRootOnDisk is not null
                    ? "Currently linked to:  " + binding.Path + "  (click Pick folder to change)"
                    : "Currently linked to:  " + binding.Path + "  (click a different folder to re-link)";
                BtnOmit.Content        = "🚫 Omit";
                BtnOmit.ToolTip        = "Mark this purpose as not used in this project — Syderio will silently skip it (no folder will be created or written to).";
            }
        }
        else
        {
            TxtCurrentBinding.Text = _projectRootOnDisk is not null
                ? "Not linked yet — click Pick folder below to choose the real folder on disk, or 🚫 Omit if this doesn't apply."
                : "Not linked yet — click a folder below, or 🚫 Omit if this doesn't apply.";
            BtnOmit.Content        = "🚫 Omit";
            BtnOmit.ToolTip        = "Mark this purpose as not used in this project — Syderio will silently skip it (no folder will be created or written to).";
        }

        // `current` is only read when TryGetValue succeeded, otherwise null is passed on.
        UpdateOutlookSourceUi(def, _template?.Purposes.TryGetValue(def.Key, out var current) == true ? current : null);
    }

    /// <summary>Refreshes the Outlook-source caption + button visibility/label for a purpose.</summary>
    private void UpdateOutlookSourceUi(PurposeRegistry.PurposeDef def, PurposeBinding? binding)
    {
        var supports      = string.Equals(def.Key, "emails", StringComparison.OrdinalIgnoreCase);
        var hasOutlookSrc = supports && binding?.OutlookSource is not null
                            && !string.IsNullOrWhiteSpace(binding.OutlookSource);

        BtnPickOutlookFolder.Visibility    = supports ? Visibility.Visible   : Visibility.Collapsed;
        TxtPickerOutlookCaption.Visibility = supports ? Visibility.Visible   : Visibility.Collapsed;
        TxtPickerDiskCaption.Visibility    = supports ? Visibility.Visible   : Visibility.Collapsed;
        TreeOutlookBanner.Visibility       = supports ? Visibility.Visible   : Visibility.Collapsed;

        var outlookBtnLabel = supports && hasOutlookSrc
            ? "✉  Change Outlook folder…"
            : "✉  Pick Outlook folder…";
        BtnPickOutlookFolder.Content     = outlookBtnLabel;
        BtnPickOutlookFolderTree.Content = outlookBtnLabel;

        // Tint the picker button red when an Outlook source is expected but not yet set
        // (it is the required link unit alongside the disk folder) — purple otherwise.
        var needsOutlookSrc = supports && (binding is null || string.IsNullOrWhiteSpace(binding.OutlookSource));
        var tint            = new SolidColorBrush(needsOutlookSrc
                                  ? Color.FromRgb(0xB9, 0x1C, 0x1C)     // red
                                  : Color.FromRgb(0x7C, 0x3A, 0xED));   // purple
        BtnPickOutlookFolder.Background     = tint;
        BtnPickOutlookFolderTree.Background = tint;

        if (supports && binding is not null && !string.IsNullOrWhiteSpace(binding.OutlookSource))
        {
            TxtOutlookSource.Text       = "📧 From Outlook:  " + binding.OutlookSource
                                          + "  (click \"Change Outlook folder…\" to change)";
            TxtOutlookSource.Visibility = Visibility.Visible;
        }
        else
        {
            TxtOutlookSource.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// "Pick Outlook folder…" — launches <see cref="Modules.EmailArchive.Views.OutlookFolderPickerDialog"/>
    /// with the currently-stored Outlook source (if any) preselected. OK stores the chosen
    /// Outlook path into the selected purpose's <see cref="PurposeBinding.OutlookSource"/> and
    /// refreshes the row + caption. Only meaningful for the emails purpose — for other purposes
    /// the button isn't visible.
    /// </summary>
    private void BtnPickOutlookFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_template is null) return;
        if (LstPurposes.SelectedItem is not ListBoxItem { Tag: PurposeRegistry.PurposeDef def }) return;
        // This is guarded here as well as by visibility, because the tree banner button shares
        // this handler.
        if (!string.Equals(def.Key, "emails", StringComparison.OrdinalIgnoreCase)) return;

        // The database comes from the running App instance. It can be null early in startup, so
        // the user is told to retry instead of the handler failing.
        var db = (System.Windows.Application.Current as App)?.Database;
        if (db is null)
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this),
                "The local database isn't ready yet — try again in a moment.",
                "Pick Outlook folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The archiver is disposed when this handler returns, so it must only be used by the modal
        // dialog, which closes before that happens.
        using var archiver = new OutlookArchiver(db);

        // Preselect the currently-stored Outlook path (if any) in the dialog's tree.
        string? current = null;
        if (_template.Purposes.TryGetValue(def.Key, out var b))
            current = b.OutlookSource;

        var dlg = new Modules.EmailArchive.Views.OutlookFolderPickerDialog(archiver, current)
        {
            Owner = Window.GetWindow(this),
        };
        // Cancel or an empty selection leaves the binding unchanged. No empty binding is created
        // just by opening the dialog.
        if (dlg.ShowDialog() != true) return;

        var path = dlg.SelectedOutlookPath;
        if (string.IsNullOrWhiteSpace(path)) return;

        // Store on the binding — create one if missing (can happen when only an Outlook
        // source is being set, before any disk path was chosen).
        if (!_template.Purposes.TryGetValue(def.Key, out var binding))
        {
            // An empty Path marks "Outlook chosen, disk not yet". BuildPurposeRow still shows this
            // as bound, with an empty path line.
            binding = new PurposeBinding { Path = "", SetBy = "wizard", SetAt = DateTime.UtcNow };
            _template.Purposes[def.Key] = binding;
        }
        binding.OutlookSource = path;
        binding.SetAt         = DateTime.UtcNow;

        // Refresh the row's status marker.
        var selected = LstPurposes.SelectedIndex;
        // Rows are plain ListBoxItems built from a snapshot of the bindings, so every change must
        // rebuild the list to refresh the markers. The selected index is kept because the purpose
        // order doesn't change.
        RebuildPurposeList();
        if (selected >= 0 && selected < LstPurposes.Items.Count)
            LstPurposes.SelectedIndex = selected;     // re-fires handler; refreshes caption + UI buttons
        UpdateOutlookSourceUi(def, binding);
        UpdateFooter();
    }

    private void BtnOmit_Click(object sender, RoutedEventArgs e)
    {
        if (_template is null) return;
        if (LstPurposes.SelectedItem is not ListBoxItem { Tag: PurposeRegistry.PurposeDef def }) return;

        var hasBinding = _template.Purposes.TryGetValue(def.Key, out var b);
        // This is a toggle. Un-omitting removes the binding entirely, which returns the purpose to
        // "not linked", and a required purpose then counts as undecided again.
        if (hasBinding && b!.Omitted)
        {
            // Already omitted → toggle back off.
            _template.Purposes.Remove(def.Key);
        }
        else
        {
            // First confirm — flipping from "linked" to "omitted" clears the current link.
            if (hasBinding && !string.IsNullOrWhiteSpace(b!.Path))
            {
                var dlgConfirm = MessageBox.Show(Window.GetWindow(this),
                    $"This will mark \"{def.Label}\" as not used in this project.\n\n" +
                    $"The current link ({b.Path}) will be cleared.\n\n" +
                    "Continue?",
                    "Omit purpose",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (dlgConfirm != MessageBoxResult.Yes) return;
            }
            _template.Purposes[def.Key] = new PurposeBinding
            {
                Path  = "",
                Omitted = true,
                SetBy = "wizard",
                SetAt = DateTime.UtcNow,
            };
        }

        // Refresh the row's bound display.
        var selected = LstPurposes.SelectedIndex;
        RebuildPurposeList();
        if (selected >= 0 && selected < LstPurposes.Items.Count)
            LstPurposes.SelectedIndex = selected;

        UpdateFooter();
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_template is null)
            return;
        if (e.NewValue is not TemplateTreeNode picked)
            return;
        if (LstPurposes.SelectedItem is not ListBoxItem { Tag: PurposeRegistry.PurposeDef def })
            return;

        // Project the picked TemplateTreeNode.FullPath onto the selected purpose binding.
        // Preserve an existing Outlook source (set independently via the Outlook picker) so
        // re-picking the disk folder doesn't wipe the link to the Outlook folder.
        string? keepOutlook = null;
        if (_template.Purposes.TryGetValue(def.Key, out var existing))
            keepOutlook = existing.OutlookSource;

        _template.Purposes[def.Key] = new PurposeBinding
        {
            Path          = picked.FullPath,
            OutlookSource = keepOutlook,
            SetBy         = "wizard",
            SetAt         = DateTime.UtcNow,
        };

        // Refresh the row + footer so the bound display updates.
        var selected = LstPurposes.SelectedIndex;
        RebuildPurposeList();
        if (selected >= 0 && selected < LstPurposes.Items.Count)
            LstPurposes.SelectedIndex = selected;

        UpdateFooter();
    }

    private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_template is null) return;

        // On-disk-picker mode (wizard from an existing project): "+ Create folder…" actually
        // creates the folder on disk under a user-picked parent, and links the selected
        // purpose to the new folder in one flow.
        if (_projectRootOnDisk is not null)
        {
            CreateRealFolderAndBind();
            return;
        }

        var dlg = new AddFolderDialog(_template)
        {
            Owner = Window.GetWindow(this)
        };
        // A cancelled dialog or an empty name adds nothing.
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.NewFolderPath))
            return;

        // Guard against duplicates.
        if (_template.Folders.Any(f => string.Equals(f.Path, dlg.NewFolderPath, StringComparison.OrdinalIgnoreCase)))
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this),
                "That folder already exists in the template.",
                "Add folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _template.Folders.Add(new TemplateFolder
        {
            Path    = dlg.NewFolderPath,
            Purpose = null
        });
        RebuildTree();
    }

    // ── On-disk-picker mode: explicit folder picker ──────────────────────────

    /// <summary>
    /// Parent-folder memory for the folder dialogs. Null until a folder is picked (the dialog
    /// then starts at the project root), then updated whenever a folder is successfully picked
    /// so subsequent picks open at the last-used parent.
    /// </summary>
    private string? _lastPickedParent;

    /// <summary>
    /// Opens <see cref="Microsoft.Win32.OpenFolderDialog"/> at the last-picked parent (or the
    /// project root). If the picked folder lives under <see cref="_projectRootOnDisk"/>, the
    /// binding is stored as a project-relative path; otherwise, after confirmation, as an
    /// absolute path. If the project root doesn't exist yet, offers to create it first.
    /// </summary>
    private void BtnPickFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_template is null || _projectRootOnDisk is null) return;
        if (LstPurposes.SelectedItem is not ListBoxItem { Tag: PurposeRegistry.PurposeDef def }) return;

        // The folder dialog needs an existing InitialDirectory, so the root must be created, with
        // consent, before browsing.
        if (!Directory.Exists(_projectRootOnDisk))
        {
            var createResult = System.Windows.MessageBox.Show(Window.GetWindow(this),
                "The project folder doesn't exist yet:\n\n" + _projectRootOnDisk
                + "\n\nCreate it now?",
                "Project folder missing", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (createResult != MessageBoxResult.Yes) return;
            try { Directory.CreateDirectory(_projectRootOnDisk); }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this),
                    "Couldn't create the folder:\n\n" + ex.Message,
                    "Couldn't create folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Start at the last-picked parent if we have one, else the project root.
        var startDir = _lastPickedParent ?? _projectRootOnDisk;
        // The remembered parent may have been deleted or renamed since, so fall back to the root.
        if (!Directory.Exists(startDir)) startDir = _projectRootOnDisk; // last-picked disappeared

        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title            = "Pick the folder for \"" + def.Label + "\"",
            InitialDirectory = startDir,
            Multiselect      = false,
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        var picked = dlg.FolderName;
        if (string.IsNullOrWhiteSpace(picked)) return;

        BindPurposeToAbsolutePath(def, picked);
        // GetDirectoryName returns null for a drive root, so the project root is used then.
        _lastPickedParent = SafeParent(picked) ?? _projectRootOnDisk;   // pre-select parent next time
    }

    // ── "+ Create folder…" — real on-disk folder creation, then bind ─────────

    /// <summary>
    /// Disk-mode "+ Create folder…".
    /// (1) The selected purpose is the one the new folder will be bound to.
    /// (2) Pick the parent folder via <see cref="Microsoft.Win32.OpenFolderDialog"/>, starting
    /// at the last pick.
    /// (3) Pop <see cref="FolderNamePrompt"/> for the folder's leaf name.
    /// (4) Create it on disk + bind. If creation fails, show the IO error and bind nothing.
    /// </summary>
    private void CreateRealFolderAndBind()
    {
        if (_template is null || _projectRootOnDisk is null) return;

        if (LstPurposes.SelectedItem is not ListBoxItem selectedItem)
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this),
                "Pick a purpose on the left first — the new folder will be linked to it.",
                "+ Create folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (selectedItem.Tag is not PurposeRegistry.PurposeDef def) return;

        if (!Directory.Exists(_projectRootOnDisk))
        {
            // Unlike Pick folder, the root is created here without asking, because choosing "+
            // Create folder" already expresses that intent.
            try { Directory.CreateDirectory(_projectRootOnDisk); }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this),
                    "Couldn't create the project root:\n\n" + ex.Message,
                    "+ Create folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        var startDir = _lastPickedParent ?? _projectRootOnDisk;
        if (!Directory.Exists(startDir)) startDir = _projectRootOnDisk;

        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title            = "Pick the parent folder (where to create the new folder)",
            InitialDirectory = startDir,
            Multiselect      = false,
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        var parent = dlg.FolderName;
        // The dialog can return a folder that is gone by the time it is checked. Creating under it
        // would fail or recreate it silently.
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)) return;

        var prompt = new FolderNamePrompt(parent) { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.FolderName)) return;

        var leaf = prompt.FolderName!.Trim();
        // Catch characters Windows disallows in file names here rather than bubbling the IO
        // exception up.
        if (leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this),
                "That folder name contains characters Windows doesn't allow. Try a simpler name.",
                "+ Create folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var absolute = Path.Combine(parent, leaf);
        try
        {
            // CreateDirectory succeeds if the folder already exists, so an existing name is simply
            // bound rather than reported as an error.
            Directory.CreateDirectory(absolute);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this),
                "Couldn't create the folder:\n\n" + ex.Message,
                "+ Create folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        BindPurposeToAbsolutePath(def, absolute);
        // The parent is remembered only after a successful create and bind attempt. It is set even
        // if the user declines the outside-project prompt.
        _lastPickedParent = parent;
    }

    /// <summary>
    /// Shared binding logic for both <see cref="BtnPickFolder_Click"/> (existing folder) and
    /// <see cref="CreateRealFolderAndBind"/> (new folder). Project-relative if the absolute
    /// path lives under <see cref="_projectRootOnDisk"/>, absolute otherwise — same end state,
    /// the difference is how the user got there.
    /// </summary>
    private void BindPurposeToAbsolutePath(PurposeRegistry.PurposeDef def, string absolute)
    {
        if (_template is null || _projectRootOnDisk is null) return;

        // Preserve an existing Outlook source (set via the Outlook picker) when re-binding
        // the disk folder, so re-linking the disk side doesn't wipe the Outlook link.
        string? keepOutlook = null;
        if (_template.Purposes.TryGetValue(def.Key, out var existing))
            keepOutlook = existing.OutlookSource;

        // Project-relative if the picked path is under the project root, else absolute.
        string stored;
        // GetRelativePath returns a path that climbs with ".." when the target is outside the
        // root, and returns the target unchanged when it is on another drive. Both cases are
        // caught by the check below.
        try { stored = Path.GetRelativePath(_projectRootOnDisk, absolute); }
        catch (Exception) { stored = absolute; }

        // A folder outside the project root is stored as its full path, after the user
        // confirms.
        if (stored.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(stored))
        {
            var dlg = System.Windows.MessageBox.Show(Window.GetWindow(this),
                $"That folder is outside the project's expected location:\n\n{absolute}\n\n"
                + $"Expected location:\n{_projectRootOnDisk}\n\n"
                + "Save the full path anyway?\n\n"
                + "(Pick \"Yes\" when the project's real files live in a different folder — "
                + "Syderio will use the full path as-is.)",
                "Outside project",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Declining leaves the existing binding untouched. The dialog's pick is discarded and
            // nothing is stored.
            if (dlg != MessageBoxResult.Yes) return;

            _template.Purposes[def.Key] = new PurposeBinding
            {
                Path          = absolute,
                OutlookSource = keepOutlook,
                SetBy         = "wizard",
                SetAt         = DateTime.UtcNow,
            };
        }
        else
        {
            // Forward slashes per the project template convention.
            stored = stored.Replace('\\', '/').Trim('/');
            // Picking the root itself makes GetRelativePath return ".", which the Trim leaves
            // intact. The empty check covers a result that reduces to nothing after trimming
            // slashes.
            if (string.IsNullOrEmpty(stored)) stored = ".";   // picked the project root itself

            _template.Purposes[def.Key] = new PurposeBinding
            {
                Path          = stored,
                OutlookSource = keepOutlook,
                SetBy         = "wizard",
                SetAt         = DateTime.UtcNow,
            };
        }

        var selectedIdx = LstPurposes.SelectedIndex;
        RebuildPurposeList();
        if (selectedIdx >= 0 && selectedIdx < LstPurposes.Items.Count)
            LstPurposes.SelectedIndex = selectedIdx;
        UpdateFooter();
    }

    /// <summary>
    /// Turns any exception from malformed input into null, so callers can fall back.
    /// </summary>
    private static string? SafeParent(string path)
    {
        try { return Path.GetDirectoryName(path); }
        catch { return null; }
    }

    private void UpdateFooter()
    {
        var required   = _purposes.Count(p => p.Required);
        // This counts omitted bindings as decided, matching AllRequiredBound. The optional count
        // below excludes them, so "linked" there means linked to a folder.
        var boundReq   = _purposes.Count(p => p.Required && _template?.Purposes.ContainsKey(p.Key) is true);
        var optional   = _purposes.Count(p => !p.Required);
        var boundOpt   = _purposes.Count(p => !p.Required
                            && _template?.Purposes.TryGetValue(p.Key, out var b) == true && !b.Omitted);

        // This counts every omitted binding in the template, including keys that aren't in
        // _purposes for this starter and role.
        var omittedCount = _template?.Purposes.Count(kv => kv.Value.Omitted) ?? 0;
        var omittedSuffix = omittedCount > 0 ? $"  ({omittedCount} omitted.)" : "";
        // The "before you can save" count uses only required purposes. The emails rule in disk
        // mode isn't reflected here, only in AllRequiredBound and UnboundRequired.
        if (boundReq < required)
        {
            TxtFooterStatus.Text = $"{boundReq} of {required} required purposes decided. {required - boundReq} to go before you can save.{omittedSuffix}";
        }
        else
        {
            TxtFooterStatus.Text = $"✓ All {required} required decided. {boundOpt} of {optional} optional linked.{omittedSuffix} Click Next to confirm.";
        }
    }

    /// <summary>Whether all required purposes have been bound (set or omitted explicitly).</summary>
    public bool AllRequiredBound()
    {
        if (_template is null) return false;
        if (EmailsRequiredButNotLinked()) return false;
        // A required purpose counts as decided when any binding exists for it, omitted or not. So
        // Omit satisfies the requirement just as a linked folder does.
        return _purposes.Where(p => p.Required).All(p => _template.Purposes.ContainsKey(p.Key));
    }

    /// <summary>
    /// When the wizard runs for an existing project (disk mode), the emails purpose must be
    /// linked even if its registry tier is Optional: it may not be omitted and needs both a
    /// disk folder and an Outlook folder.
    /// </summary>
    private bool EmailsRequiredButNotLinked()
    {
        // In tree mode the emails purpose keeps its registry tier. Only the disk-picker flow,
        // where _projectRootOnDisk is set, forces it to be linked.
        if (_template is null || _projectRootOnDisk is null) return false;   // creation-time flow: emails stays Optional
        if (!_purposes.Any(p => string.Equals(p.Key, "emails", StringComparison.OrdinalIgnoreCase))) return false;
        // A missing binding or an omitted one both block. In disk mode emails can't be skipped,
        // even though BtnOmit_Click will still store an omitted binding for it.
        if (!_template.Purposes.TryGetValue("emails", out var b) || b.Omitted) return true;
        // Emails needs both a disk path and an Outlook source here. A binding created only by the
        // Outlook picker has Path "" and still fails this check, even though ContainsKey alone
        // would count it as decided.
        return string.IsNullOrWhiteSpace(b.Path) || string.IsNullOrWhiteSpace(b.OutlookSource);   // disk folder and Outlook folder both needed
    }

    /// <summary>For the Next-confirmation prompt — list missing required purposes by label.</summary>
    public IReadOnlyList<string> UnboundRequired()
    {
        if (_template is null) return Array.Empty<string>();
        var missing = _purposes
            .Where(p => p.Required && !_template.Purposes.ContainsKey(p.Key))
            .Select(p => p.Label)
            .ToList();
        if (EmailsRequiredButNotLinked())
            missing.Insert(0, "Emails — pick the Outlook folder (the minimum to link a project)");
        return missing;
    }
}

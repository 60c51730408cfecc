using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.AiAssistant.Views.Wizard;
using Microsoft.Win32;

namespace Syderio.Modules.AiAssistant.Views;

/// <summary>
/// Wizard for when a project's on-disk folders don't line up with the tenant
/// template's purposes: either link an existing folder or set up a new
/// folder structure for the project.
/// </summary>
/// <remarks>
/// Five screens, linear, single dialog (panels shown/hidden in place):
///   S1   — Has the folder structure been created?
///   S1b  — Pick the folder + Syderio reads inside it and auto-matches
///          purposes to subfolders. Each row shows what a purpose points at.
///   S2   — Confirm: Use template as-is  /  Tweak this one (Step4 inline)  /  Ask Flo to propose
///   S3   — Preview the folder tree
///   S4   — Confirm location with Browse (defaults to &lt;Documents&gt;\&lt;project&gt;)
/// </remarks>
public partial class ProjectLocationDialog : Window
{
    public enum DialogOutcome { Cancelled, UseExistingFolder, UseNewStructure }

    private enum Screen { S1, S1b, S2, S3, S4 }

    // MARK: - Inputs

    private readonly ProjectTemplate _tenantTemplate;
    private readonly string          _projectName;
    private readonly bool            _isOwner;
    private readonly bool            _tenantLocked;
    private readonly string          _defaultDocumentsRoot;

    // MARK: - Outputs

    public DialogOutcome      Outcome           { get; private set; } = DialogOutcome.Cancelled;
    public ProjectTemplate?   ResultOverride    { get; private set; }
    public string?            ResultProjectRoot { get; private set; }

    // MARK: - Working state

    private string?          _pickedRoot;
    private ProjectTemplate? _pendingTemplate;
    private string?          _pendingLocation;

    // S1b: auto-match rows shown to the user. Populated once the user picks
    // an existing folder on S1 Yes; the user can override individual rows
    // per-purpose via the row's Pick button.
    private readonly System.Collections.ObjectModel.ObservableCollection<AutoMatchRow> _matchRows = new();

    /// <summary>
    /// Confidence threshold above which we treat a per-purpose match as
    /// "matched"; below this the row shows the &#8212; placeholder so the
    /// user can see we're unsure and pick manually.
    /// </summary>
    private const double ConfidentMatchScore = 0.9;

    public sealed class AutoMatchRow : System.ComponentModel.INotifyPropertyChanged
    {
        public string   Purpose            { get; set; } = "";
        public string?  MatchedRelativePath { get; set; }  // null → no match
        public double?  Score              { get; set; }
        // Which existing folder pick this row matched against.
        public string   PickedRoot         { get; set; } = "";

        public bool HasMatch => MatchedRelativePath is not null;
        public string PurposeLabel => Purpose;
        public string MatchedDisplay => HasMatch
            ? "./" + MatchedRelativePath
            : "(no match — please pick)";
        public string StatusLabel => HasMatch ? "✓ matched" : "— missing";
        /// <summary>
        /// A new brush is created on each read, and the row raises StatusColour only from SetMatch.
        /// </summary>
        public Brush  StatusColour => HasMatch
            ? new SolidColorBrush(Color.FromRgb(0x86, 0xEF, 0xAC))
            : new SolidColorBrush(Color.FromRgb(0xFC, 0xA5, 0xA5));
        public string PickButtonLabel => HasMatch ? "Change…" : "Pick…";

        /// <summary>
        /// The change notifications go to the derived display properties, since the row template
        /// binds to those and not to the raw fields.
        /// </summary>
        public void SetMatch(string relativePath, double score)
        {
            MatchedRelativePath = relativePath;
            Score = score;
            // Notify binding consumers that derived props changed. The XAML uses
            // direct property binding on a few strings, so we only fire on the
            // ones that actually shift.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasMatch)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MatchedDisplay)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusLabel)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusColour)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PickButtonLabel)));
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    public ProjectLocationDialog(
        ProjectTemplate tenantTemplate,
        string          projectName,
        bool            isOwner)
    {
        InitializeComponent();
        _tenantTemplate     = tenantTemplate ?? throw new ArgumentNullException(nameof(tenantTemplate));
        _projectName        = projectName ?? "";
        _isOwner            = isOwner;
        _tenantLocked       = ReadLockFlag(_tenantTemplate);

        // An empty string means no documents root is known, which ComputeDefaultLocation and
        // Browse both check for.
        _defaultDocumentsRoot = (Application.Current as App)?.FolderTemplates?.DocumentsRoot ?? "";

        LstS1bResults.ItemsSource = _matchRows;

        ShowScreen(Screen.S1);
    }

    // MARK: - Locked-banner detection

    private static bool ReadLockFlag(ProjectTemplate t)
    {
        // The flag may arrive as a bool or, after JSON deserialisation of an object-typed
        // dictionary, as a JsonElement. Any other form, or a missing key, counts as unlocked.
        if (t.Notes is null) return false;
        if (!t.Notes.TryGetValue("locked_for_projects", out var raw)) return false;
        return raw switch
        {
            bool b                                => b,
            JsonElement jel                       => jel.ValueKind == JsonValueKind.True,
            _                                     => false,
        };
    }

    // MARK: - Screen routing

    private void ShowScreen(Screen s)
    {
        Screen1Panel .Visibility = s == Screen.S1  ? Visibility.Visible : Visibility.Collapsed;
        Screen1bPanel.Visibility = s == Screen.S1b ? Visibility.Visible : Visibility.Collapsed;
        Screen2Panel.Visibility = s == Screen.S2  ? Visibility.Visible : Visibility.Collapsed;
        Screen3Panel.Visibility = s == Screen.S3  ? Visibility.Visible : Visibility.Collapsed;
        Screen4Panel.Visibility = s == Screen.S4  ? Visibility.Visible : Visibility.Collapsed;

        BtnBack        .Visibility = Visibility.Collapsed;
        BtnS1bYes      .Visibility = Visibility.Collapsed;
        BtnS1bNo       .Visibility = Visibility.Collapsed;
        BtnS3Next      .Visibility = Visibility.Collapsed;
        BtnS4Create    .Visibility = Visibility.Collapsed;
        TxtScreen1bHint.Visibility = Visibility.Collapsed;

        switch (s)
        {
            case Screen.S1:
                TxtScreenTitle   .Text = $"\"{_projectName}\" — where do the folders live?";
                TxtScreenSubtitle.Text = "Tell Syderio where this project's folders are on disk so it knows where to file what.";
                break;

            case Screen.S1b:
                TxtScreenTitle   .Text = "Found these folders — looks right?";
                TxtScreenSubtitle.Text = "Auto-matched against your company template.";
                // Yes is enabled even when some rows are unmatched — clicking
                // it validates the matched ones + opens Step4 inline mapping
                // for the missing ones.
                BtnS1bYes      .Visibility = Visibility.Visible;
                BtnS1bNo       .Visibility = Visibility.Visible;
                BtnBack        .Visibility = Visibility.Visible;
                TxtScreen1bHint.Visibility = Visibility.Visible;
                break;

            case Screen.S2:
                TxtScreenTitle   .Text = $"\"{_projectName}\" — how should the folders be set up?";
                TxtScreenSubtitle.Text = "Pick how to build the structure for this project.";
                BtnBack          .Visibility = Visibility.Visible;

                // The lock only limits non-owners. Owners still see Tweak and the Flo option when
                // the template is locked.
                LockedBanner     .Visibility =
                    _tenantLocked && !_isOwner ? Visibility.Visible : Visibility.Collapsed;
                BtnS2Tweak       .Visibility =
                    _tenantLocked && !_isOwner ? Visibility.Collapsed : Visibility.Visible;
                BtnS2FloPropose  .Visibility =
                    _tenantLocked && !_isOwner ? Visibility.Collapsed : Visibility.Visible;
                break;

            case Screen.S3:
                TxtScreenTitle     .Text = "Preview the folder tree";
                TxtScreenSubtitle  .Text = "This is what will be created. Nothing's on disk yet.";
                BuildPreviewTree();
                BtnBack            .Visibility = Visibility.Visible;
                BtnS3Next          .Visibility = Visibility.Visible;
                break;

            case Screen.S4:
                TxtScreenTitle   .Text = "Where should the folder tree live?";
                TxtScreenSubtitle.Text = "Confirm the on-disk location. We'll create the folders here.";
                // A location picked earlier with Browse is kept when returning to S4. Only an
                // empty one is reset to the default.
                if (string.IsNullOrEmpty(_pendingLocation)) _pendingLocation = ComputeDefaultLocation();
                TxtS4Location.Text = _pendingLocation;
                UpdateScreen4Hint();
                BtnBack        .Visibility = Visibility.Visible;
                BtnS4Create    .Visibility = Visibility.Visible;
                break;
        }
    }

    private string ComputeDefaultLocation()
    {
        // Without a documents root, the default is just the project name, a relative path that
        // later resolves against the process's current directory.
        if (string.IsNullOrEmpty(_defaultDocumentsRoot))
            return _projectName;
        return Path.Combine(_defaultDocumentsRoot, _projectName);
    }

    private void UpdateScreen4Hint()
    {
        if (string.IsNullOrEmpty(_pendingLocation))
        {
            TxtS4Hint.Text = "";
            WarnS4Exists.Visibility = Visibility.Collapsed;
            return;
        }

        if (Directory.Exists(_pendingLocation))
        {
            WarnS4Exists.Visibility = Visibility.Visible;
            TxtS4ExistsWarning.Text =
                "⚠ The folder already exists. We'll create only missing " +
                "subfolders — nothing inside will be moved or deleted.";
            TxtS4Hint.Text = "";
        }
        else
        {
            WarnS4Exists.Visibility = Visibility.Collapsed;
            TxtS4Hint.Text = "We'll create the folder + every subfolder underneath.";
        }
    }

    // MARK: - Screen 1 — exists?

    private void BtnS1Yes_Click(object sender, RoutedEventArgs e)
    {
        // Pick the FOLDER first, then auto-match tenant purposes against its
        // contents. S1b renders per-purpose rows so the user can fix any the
        // matcher couldn't see clearly.
        var dlg = new OpenFolderDialog
        {
            Title = $"Pick the existing folder for \"{_projectName}\"",
        };

        if (dlg.ShowDialog(this) != true) return;
        var picked = dlg.FolderName;

        if (string.IsNullOrWhiteSpace(picked) || !Directory.Exists(picked)) return;
        _pickedRoot = picked;

        // List the WRITABLE purposes for this starter — those are the ones a
        // user actually picks folders for.
        var purposes = WritablePurposeKeys();
        var results  = FuzzyPurposeMatcher.Match(picked, purposes);
        BuildScreen1bRows(picked, results);
        ShowScreen(Screen.S1b);
        UpdateS1bIntro();
    }

    private void UpdateS1bIntro()
    {
        var matched   = _matchRows.Count(r => r.HasMatch);
        var unmatched = _matchRows.Count - matched;
        TxtS1bIntro.Text =
            $"Picked: {_pickedRoot}\n" +
            $"Auto-matched {matched} of {_matchRows.Count} purposes." +
            (unmatched > 0
                ? $" The remaining {unmatched} need a pick — use the Pick… button on each."
                : "");
        TxtScreen1bHint.Text = unmatched > 0
            ? "Pick the missing ones here, or Yes saves these + opens mapping for the rest."
            : "Yes saves these folder links.";
    }

    private void S1bPick_Click(object sender, RoutedEventArgs e)
    {
        // The Pick/Change button on each row carries its AutoMatchRow via Tag.
        if (sender is not Button btn || btn.Tag is not AutoMatchRow row) return;
        // Relative paths need the root from S1, so rows can't be re-picked without it.
        if (string.IsNullOrEmpty(_pickedRoot)) return;

        var dlg = new OpenFolderDialog
        {
            Title = $"Pick the folder for \"{row.Purpose}\"",
            InitialDirectory = Directory.Exists(_pickedRoot) ? _pickedRoot : "",
            Multiselect = false,
        };
        if (dlg.ShowDialog(this) != true) return;

        var picked = dlg.FolderName;
        if (string.IsNullOrWhiteSpace(picked)) return;

        // Convert the absolute pick into a path relative to the earlier root
        // pick so binding logic in BuildOverrideFromMatches stays consistent.
        string rel;
        // GetRelativePath can throw, for example on an empty or invalid argument, and in that case
        // the absolute pick is stored as-is. A folder on another drive also comes back absolute.
        try   { rel = Path.GetRelativePath(_pickedRoot, picked); }
        catch { rel = picked; }
        // Normalise separators; an empty result falls back to ".".
        rel = rel.Replace('\\', '/').Trim('/');
        if (string.IsNullOrEmpty(rel)) rel = ".";

        // A manual pick is treated as fully confident.
        row.SetMatch(rel, score: 1.0);
        UpdateS1bIntro();
    }

    private void BtnS1No_Click(object sender, RoutedEventArgs e)
    {
        ShowScreen(Screen.S2);
    }

    /// <summary>
    /// Yes happy path: every tenant purpose has a folder chosen either by
    /// the matcher (&gt;= 0.9) or via the per-row Pick button. Build the
    /// working template + close.
    /// </summary>
    private void BtnS1bYes_Click(object sender, RoutedEventArgs e)
    {
        // The unresolved list is taken before the override is built so that only these purposes go
        // to the mapping window.
        var unresolved = _matchRows.Where(r => !r.HasMatch).Select(r => r.Purpose).ToList();

        // Build the working override from whatever matched, using the same
        // pick root the user chose on S1.
        var working = BuildOverrideFromMatches();

        // Anything still unresolved: hand off to the same Step 4-driven mapping
        // UI the wizard uses, with rows pinned to _pickedRoot. Save in the
        // mapping window only closes once every required purpose is bound.
        if (unresolved.Count > 0 && !OpenInlineMappingForUnmatched(working, unresolved))
            return;

        ResultOverride    = working;
        ResultProjectRoot = _pickedRoot;
        Outcome           = DialogOutcome.UseExistingFolder;
        DialogResult      = true;
    }

    /// <summary>
    /// S1b &quot;No&quot; path: the picked folder isn't actually the project,
    /// but we still picked an on-disk home. Use it as the project root and
    /// hand the user into Step 4 with every purpose empty — they walk the
    /// whole mapping inside the picked folder.
    /// </summary>
    private void BtnS1bNo_Click(object sender, RoutedEventArgs e)
    {
        // Every purpose is reset to an empty manual binding while its Outlook source is kept, so
        // the user maps the whole set inside the picked folder.
        var blank = CloneTemplate(_tenantTemplate);
        blank.Starter = "ai-custom";
        foreach (var k in blank.Purposes.Keys.ToList())
        {
            var existing = blank.Purposes[k];
            blank.Purposes[k] = new PurposeBinding
            {
                Path          = "",
                OutlookSource = existing.OutlookSource,
                SetBy         = "manual",
                SetAt         = DateTime.UtcNow,
            };
        }
        StampProjectRoot(blank, _pickedRoot);

        var keys = WritablePurposeKeys();
        if (!OpenInlineMappingForUnmatched(blank, keys)) return;

        ResultOverride    = blank;
        ResultProjectRoot = _pickedRoot;
        Outcome           = DialogOutcome.UseExistingFolder;
        DialogResult      = true;
    }

    /// <summary>
    /// Shared helper — host <see cref="Step4MapPurposes"/> in a mini dialog
    /// so the user can fix unmatched purposes inline (same control the wizard
    /// uses), then validate + return.
    /// </summary>
    private bool OpenInlineMappingForUnmatched(ProjectTemplate working, IReadOnlyList<string> onlyPurposes)
    {
        // Returning false here leaves the caller on its current screen, since mapping is pinned to
        // a picked root.
        if (string.IsNullOrEmpty(_pickedRoot)) return false;

        var step = new Step4MapPurposes();
        step.Load(working, _isOwner, projectRootOnDisk: _pickedRoot);

        var win = BuildMappingHostWindow(step, validateOnSave: () =>
        {
            if (!step.AllRequiredBound())
            {
                var miss = string.Join(", ", step.UnboundRequired());
                MessageBox.Show(this,
                    "These required purposes still need a folder: " + miss + ".",
                    "Missing links",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }
            return true;
        });
        // The host window only returns true through Save, which runs the validation first; Cancel
        // or closing the window gives false.
        return win.ShowDialog() == true;
    }

    // Build a child window that hosts the wizard's Step 4 mapping control with
    // pinned OK / Cancel. validateOnSave is invoked before the host window
    // reports DialogResult=true — the caller can plug existing validation
    // logic or just return true to always-pass.
    private Window BuildMappingHostWindow(Step4MapPurposes step, Func<bool> validateOnSave)
    {
        var host = new Window
        {
            Title = $"Map purposes — \"{_projectName}\"",
            Width = 900, Height = 600,
            MinWidth = 760, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x2E)),
        };

        var grid  = new DockPanel();
        var footer = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x2A, 0x2A, 0x3E)),
            Padding = new Thickness(20, 10, 20, 10),
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        var btnStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        var btnCancel = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            Padding = new Thickness(14, 6, 14, 6),
            FontSize = 12,
            BorderThickness = new Thickness(0),
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x5E)),
            Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 0, 8, 0),
        };
        var btnSave = new Button
        {
            Content = "Save",
            Padding = new Thickness(16, 7, 16, 7),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED)),
            Foreground = System.Windows.Media.Brushes.White,
        };
        // DialogResult is set only after validation passes, so a failed check keeps the mapping
        // window open.
        btnSave.Click += (_, _) =>
        {
            if (!validateOnSave()) return;
            host.DialogResult = true;
        };

        btnStack.Children.Add(btnCancel);
        btnStack.Children.Add(btnSave);
        footer.Child = btnStack;

        // The footer must be added before the step: in a DockPanel the last child fills the
        // remaining space, and the footer docks to the bottom first.
        grid.Children.Add(footer);
        grid.Children.Add(step);
        host.Content = grid;
        return host;
    }

    // MARK: - Screen 2

    private void BtnS2UseStandard_Click(object sender, RoutedEventArgs e)
    {
        _pendingTemplate = CloneTemplate(_tenantTemplate);
        ShowScreen(Screen.S3);
    }

    /// <summary>
    /// S2 "Tweak this one" — host Step 4 in a mini dialog.
    /// </summary>
    private void BtnS2Tweak_Click(object sender, RoutedEventArgs e)
    {
        var working = CloneTemplate(_tenantTemplate);
        working.Starter = "ai-custom";

        var step = new Step4MapPurposes();
        step.Load(working, _isOwner);

        var win = BuildMappingHostWindow(step, validateOnSave: () =>
        {
            if (!step.AllRequiredBound())
            {
                var miss = string.Join(", ", step.UnboundRequired());
                MessageBox.Show(this,
                    "These required purposes still need a folder: " + miss + ".",
                    "Missing links",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }
            return true;
        });

        if (win.ShowDialog() != true) return;

        _pendingTemplate = working;
        ShowScreen(Screen.S3);
    }

    /// <summary>
    /// S2 "Ask Flo to propose" — Flo proposes a per-project structure
    /// and we hand it straight to Step 4 for the user's final call.
    /// </summary>
    private void BtnS2FloPropose_Click(object sender, RoutedEventArgs e)
    {
        var propose = new FloProposeDialog(_projectName) { Owner = this };
        var ok      = propose.ShowDialog() == true;
        if (!ok || propose.ResultTemplate is null) return;

        var working = propose.ResultTemplate!;

        var step = new Step4MapPurposes();
        step.Load(working, _isOwner);

        var win = BuildMappingHostWindow(step, validateOnSave: () =>
        {
            if (!step.AllRequiredBound())
            {
                var miss = string.Join(", ", step.UnboundRequired());
                MessageBox.Show(this,
                    "These required purposes still need a folder: " + miss + ".",
                    "Missing links",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }
            return true;
        });

        if (win.ShowDialog() != true) return;

        _pendingTemplate = working;
        ShowScreen(Screen.S3);
    }

    // MARK: - Screen 3 (preview tree)

    private void BuildPreviewTree()
    {
        TreeS3Preview.Items.Clear();
        if (_pendingTemplate is null) return;

        // Root label — show project name as the top node so the user sees the
        // shape of the result. The list of folders below hangs off it.
        var rootNode = new TreeViewItem
        {
            Header = BuildHeader("📁 " + _projectName, null),
            IsExpanded = true,
        };
        TreeS3Preview.Items.Add(rootNode);

        var byPath = new Dictionary<string, TreeViewItem>
        {
            [""] = rootNode,
        };

        // Sorting by path makes parents appear before their children in most cases, although
        // missing intermediate segments are still created on demand below.
        var sorted = _pendingTemplate.Folders
            .Where(f => !string.IsNullOrWhiteSpace(f.Path))
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var folder in sorted)
        {
            // Each path segment becomes a node keyed by its cumulative prefix, so "A/B" and "A/C"
            // share one "A" node. Only the last segment shows the purpose badge.
            var parts = folder.Path.Replace('\\', '/').Trim('/').Split('/');
            var prefix = "";
            for (int i = 0; i < parts.Length; i++)
            {
                var segment = parts[i];
                var nextPrefix = prefix == "" ? segment : prefix + "/" + segment;

                if (!byPath.ContainsKey(nextPrefix))
                {
                    // An intermediate node created here shows no purpose, even if a later folder
                    // entry names that exact path as its own.
                    var displayPurpose = (i == parts.Length - 1) ? folder.Purpose : null;
                    var node = new TreeViewItem
                    {
                        Header   = BuildHeader("📂 " + segment, displayPurpose),
                        IsExpanded = true,
                    };
                    // The parent prefix is always registered by the previous iteration, so the
                    // root fallback is reached only for first-level segments.
                    if (byPath.TryGetValue(prefix, out var parent))
                        parent.Items.Add(node);
                    else
                        rootNode.Items.Add(node);

                    byPath[nextPrefix] = node;
                }
                prefix = nextPrefix;
            }
        }

        // The count covers template entries, not tree nodes, so implied parent folders are not
        // counted.
        TxtS3Intro.Text =
            $"This is the folder tree we'll create under \"{_projectName}\". " +
            $"{sorted.Count} folders. Nothing's on disk yet — confirm on the next screen.";
    }

    private static StackPanel BuildHeader(string text, string? purpose)
    {
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        sp.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        if (!string.IsNullOrEmpty(purpose))
        {
            sp.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                Margin  = new Thickness(8, 0, 0, 0),
                Child   = new TextBlock
                {
                    Text = purpose,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 10,
                },
            });
        }
        return sp;
    }

    private void BtnS3Next_Click(object sender, RoutedEventArgs e)
    {
        ShowScreen(Screen.S4);
    }

    // MARK: - Screen 4 (confirm location)

    private void BtnS4Browse_Click(object sender, RoutedEventArgs e)
    {
        // Folder PICKER, not a text input. The user's just told us where the
        // project lives — now we just need the parent dir to create it under.
        var dlg = new OpenFolderDialog
        {
            Title = $"Pick a parent folder — \"{_projectName}\" will be created here",
            InitialDirectory = !string.IsNullOrEmpty(_defaultDocumentsRoot) &&
                               Directory.Exists(_defaultDocumentsRoot)
                ? _defaultDocumentsRoot
                : null,
        };

        if (dlg.ShowDialog(this) != true) return;

        // The project name is always appended to the chosen parent, so picking a folder already
        // named after the project nests a second level.
        _pendingLocation = Path.Combine(dlg.FolderName, _projectName);
        TxtS4Location.Text = _pendingLocation;
        UpdateScreen4Hint();
    }

    private void BtnS4Create_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingTemplate is null || string.IsNullOrEmpty(_pendingLocation))
        {
            MessageBox.Show(this, "Pick a location first.",
                "Create folders",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // All child paths are resolved and checked before any directory is made, so a template
            // entry that escapes the root fails with nothing yet written to disk.
            var subPaths = _pendingTemplate.Folders
                .Where(f => !string.IsNullOrWhiteSpace(f.Path))
                .Select(f => ResolveTemplateChildPath(_pendingLocation, f.Path))
                .ToList();

            // CreateDirectory does nothing for folders that already exist, which is why the S4
            // warning can promise that existing content is left alone.
            Directory.CreateDirectory(_pendingLocation);
            foreach (var p in subPaths) Directory.CreateDirectory(p);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Couldn't create the folders:\n\n" + ex.Message,
                "Create folders",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var defaultIfFirstUse = ComputeDefaultLocation();
        // Separators are trimmed and case is ignored, so "C:\Docs\Acme\" and "c:\docs\acme" both
        // count as the default location.
        var pickedNonDefault = !string.Equals(
            _pendingLocation.TrimEnd(Path.DirectorySeparatorChar),
            defaultIfFirstUse.TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

        var isCustomShape = _pendingTemplate.Starter == "ai-custom";
        // The override is built only when the location or the shape differs from the tenant
        // default. Otherwise the result stays null and the caller keeps the plain template.
        if (pickedNonDefault || isCustomShape)
        {
            var working = CloneTemplate(_pendingTemplate);
            foreach (var f in working.Folders)
            {
                if (!string.IsNullOrWhiteSpace(f.Purpose))
                {
                    // Each purpose bound to a folder gets an absolute path under the chosen
                    // location, and its existing Outlook source is carried over.
                    var abs = ResolveTemplateChildPath(_pendingLocation, f.Path);
                    working.Purposes.TryGetValue(f.Purpose, out var existing);
                    working.Purposes[f.Purpose] = new PurposeBinding
                    {
                        Path          = abs,
                        OutlookSource = existing?.OutlookSource,
                        SetBy         = "wizard",
                        SetAt         = DateTime.UtcNow,
                    };
                }
            }
            StampProjectRoot(working, _pendingLocation);
            ResultOverride = working;
        }
        else
        {
            // First-use with template-as-is: no template changes; caller will
            // stamp project_root on Save via its own logic.
            ResultOverride = null;
        }

        ResultProjectRoot = _pendingLocation;
        Outcome           = DialogOutcome.UseNewStructure;
        DialogResult      = true;
    }

    /// <summary>
    /// Maps a template-relative folder onto an absolute path under root. For example, root
    /// C:\Docs\Acme with "Admin/Invoices" gives C:\Docs\Acme\Admin\Invoices. It throws rather than
    /// return anything outside root.
    /// </summary>
    private static string ResolveTemplateChildPath(string root, string relativePath)
    {
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        // Path.Combine would discard the root when handed a rooted second argument, so a rooted
        // template path is refused here instead.
        if (Path.IsPathRooted(normalized))
            throw new InvalidOperationException("A filing-template folder must be relative to the project root.");

        // Trimming both separator kinds lets the root compare the same whether or not it was given
        // with a trailing slash.
        var rootFull = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // GetFullPath collapses ".." segments before the containment check, so "a/../../x" under
        // C:\Proj resolves to C:\x and is rejected below.
        var candidate = Path.GetFullPath(Path.Combine(
            rootFull,
            normalized.TrimStart(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar)));
        // Appending the separator before the prefix test keeps a sibling such as "C:\Proj2" from
        // passing as inside "C:\Proj"; a path equal to the root itself is also rejected, because
        // it lacks the trailing separator.
        if (!candidate.StartsWith(rootFull + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "A filing-template folder points outside the selected project root.");
        }

        return candidate;
    }

    private static void StampProjectRoot(ProjectTemplate tpl, string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return;
        tpl.Notes ??= new Dictionary<string, object>();
        tpl.Notes["project_root"] = root!;
    }

    // MARK: - Nav / Cancel

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // Back is routed by whichever panel is visible. S2 returns to S1 because S1b only opens
        // after an existing folder is picked.
        if (Screen1bPanel.Visibility == Visibility.Visible) { ShowScreen(Screen.S1); return; }
        if (Screen2Panel .Visibility == Visibility.Visible) { ShowScreen(Screen.S1); return; }
        if (Screen3Panel .Visibility == Visibility.Visible) { ShowScreen(Screen.S2); return; }
        if (Screen4Panel .Visibility == Visibility.Visible) { ShowScreen(Screen.S3); return; }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Outcome      = DialogOutcome.Cancelled;
        DialogResult = false;
    }

    // MARK: - Helpers

    private static List<string> CollectPurposeKeys(ProjectTemplate t)
    {
        // Purposes are deduplicated case-insensitively across bindings and folder tags, then
        // returned sorted.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in t.Purposes.Keys) keys.Add(p);
        foreach (var f in t.Folders)
            if (!string.IsNullOrEmpty(f.Purpose)) keys.Add(f.Purpose);
        return keys.OrderBy(k => k).ToList();
    }

    /// <summary>
    /// Returns the purpose keys the user can actually have a folder for, based
    /// on the tenant's starter family.
    /// </summary>
    private List<string> WritablePurposeKeys()
    {
        // A missing starter falls back to "generic" when looking up writable purposes.
        var starter = _tenantTemplate?.Starter ?? "generic";
        return Services.PurposeRegistry.ForStarter(starter, _isOwner)
            .Select(p => p.Key)
            .ToList();
    }

    /// <summary>
    /// Fills <see cref="_matchRows"/> from the fuzzy matcher results, marking
    /// each row's confidence threshold. Rows below <see cref="ConfidentMatchScore"/>
    /// land with <c>HasMatch == false</c> so the S1b row shows the "click Pick
    /// to choose" affordance.
    /// </summary>
    private void BuildScreen1bRows(
        string pickedRoot,
        IReadOnlyList<FuzzyPurposeMatcher.Result> results)
    {
        _matchRows.Clear();
        foreach (var r in results)
        {
            // A match counts only if it has a path and a score of at least 0.9. Below that, the
            // row is stored as unmatched and its score is dropped, so the user picks it by hand.
            var confident = r.RelativePath is not null && r.Score is { } s && s >= ConfidentMatchScore;
            _matchRows.Add(new AutoMatchRow
            {
                Purpose            = r.Purpose,
                MatchedRelativePath = confident ? r.RelativePath : null,
                Score              = confident ? r.Score : null,
                PickedRoot          = pickedRoot,
            });
        }
    }

    /// <summary>
    /// Take the per-row matches and assemble a <see cref="ProjectTemplate"/>
    /// the mapping UI / wizard can consume. Unmatched purposes keep an empty
    /// binding so they can be picked in the mapping step.
    /// </summary>
    private ProjectTemplate BuildOverrideFromMatches()
    {
        var working = CloneTemplate(_tenantTemplate);
        working.Starter = "ai-custom";
        StampProjectRoot(working, _pickedRoot);

        foreach (var row in _matchRows)
        {
            // This mirrors HasMatch and also guards against an empty relative path being bound to
            // the root by accident.
            if (row.HasMatch && !string.IsNullOrEmpty(row.MatchedRelativePath))
            {
                working.Purposes.TryGetValue(row.Purpose, out var existing);
                // The stored relative path uses '/', so it is converted to the OS separator after
                // combining. A "." pick resolves to the picked root itself.
                var absolute = Path.Combine(_pickedRoot ?? "", row.MatchedRelativePath)
                                   .Replace('/', Path.DirectorySeparatorChar);
                working.Purposes[row.Purpose] = new PurposeBinding
                {
                    Path          = absolute,
                    OutlookSource = existing?.OutlookSource,
                    SetBy         = "auto-link",
                    SetAt         = DateTime.UtcNow,
                };
            }
            else
            {
                // Keep the key but blank the path — the user can pick manually
                // in the inline mapping step right after.
                working.Purposes.TryGetValue(row.Purpose, out var existing);
                working.Purposes[row.Purpose] = new PurposeBinding
                {
                    Path          = "",
                    OutlookSource = existing?.OutlookSource,
                    SetBy         = "auto-link",
                    SetAt         = DateTime.UtcNow,
                };
            }
        }
        return working;
    }

    private static ProjectTemplate CloneTemplate(ProjectTemplate src)
    {
        // A JSON round trip gives a deep copy, so edits to Purposes and Notes never reach the
        // tenant template passed in. Members that JsonSerializer skips are lost in the copy.
        var json = JsonSerializer.Serialize(src);
        return JsonSerializer.Deserialize<ProjectTemplate>(json)!;
    }
}

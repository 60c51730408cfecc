/*
 * Builds the data-entry form for the currently selected farm-day section, creating WPF inputs in
 * code and binding each one to a key in the JSON object `_values`. `BuildForm` clears the form
 * host and the tracking collections, then picks a section builder; the builders use the shared
 * field helpers, which register every input in `_inputs` and every per-field error label in
 * `_errorLabels`. A user edit goes through `Update`, which writes `_values`, and then `Touched`,
 * which clears that key's errors, marks the form dirty and hides the reload button. The
 * `_building` flag keeps change handlers from treating programmatic text or selection changes as
 * edits, and watering runs rebuild the whole form whenever a run is added or removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;
using Microsoft.Win32;

namespace Syderio.Modules.FarmGent.Views;

public partial class FarmGentView : UserControl
{
    private readonly FarmGentService _service;
    private readonly FarmMembership _farm;
    private readonly Guid _me;
    private readonly string _myName;
    private readonly bool _showQFolder;
    private readonly DispatcherTimer _timer;

    private const int ThumbCacheLimit = 240;
    private const int CloudCacheLimit = 120;
    private PhotoCache _photoCache;

    private DateOnly _today;
    private DateOnly _date;
    private FarmDay _day;
    private bool _loadedOnce;
    private int _loadVersion;
    private int _summaryVersion;

    private bool _todoArchive;
    private bool _purchaseArchive;
    private Guid? _selectedListId;
    private bool _detailEditing;
    private bool _listBusy;
    private readonly DispatcherTimer _cloudTimer;
    private CloudPicturesState? _cloudState;

    // Form state for the section being entered.
    private FarmRecord? _entry;
    private JsonObject _savedValues = new();
    /// <summary>
    /// Set by `Touched` on any user edit to a bound input, checkbox or run list.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// While true, every change handler in this file returns early, so creating controls or
    /// assigning their text programmatically is not recorded as an edit.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Remembered so that `BuildForm` can reapply the read-only state to the controls it creates
    /// from scratch.
    /// </summary>
    private bool _formReadOnly;
    private bool _busy;

    /// <summary>
    /// Section-specific control references filled by some builders; `BuildForm` nulls them before
    /// each rebuild so nothing still points at controls from a previous section.
    /// </summary>
    private TextBlock? _lastWeightLine;
    private ComboBox? _weightSpecies;
    private TextBlock? _estimateLine;
    private TextBlock? _overdrawnLine;
    private SuggestTextBox? _itemBox;
    private SuggestTextBox? _unitBox;
    private TextBox? _closingBox;
    private TextBox? _totalBox;

    /// <summary>
    /// Reads a value key from `_values` as text, and is used to seed each input with its stored
    /// value.
    /// </summary>
    private string T(string key) => FarmGentJs.Text(_values, key);

    // ---- form rendering ---------------------------------------------------

    private void BuildForm()
    {
        // Raised before the old controls are cleared and lowered in the finally block, so a
        // builder that throws cannot leave the handlers permanently muted.
        _building = true;
        try
        {
            FormHost.Children.Clear();
            _inputs.Clear();
            _errorLabels.Clear();
            _lastWeightLine = _estimateLine = null;
            _overdrawnLine = null;
            _weightSpecies = null;
            _itemBox = _unitBox = null;
            _closingBox = _totalBox = null;
            _autoUnit = "";

            // An unrecognised section adds only a muted notice and no inputs, so `SetFormReadOnly`
            // has nothing to act on.
            switch (_section)
            {
                case "weather": BuildWeather(); break;
                case "watering": BuildWatering(); break;
                case "animals":
                    AddSelect("Species", "species", FarmGentRules.AnimalSpecies, "Choose species...");
                    AddText("Problem", "problem");
                    AddNotes();
                    break;
                case "work":
                    AddSuggest("Person / group", "person", FarmGentSuggestions.ProperNames(Names(FarmGentSuggestions.Kind.Person)));
                    AddText("Hours", "hours");
                    AddText("Task / activity", "task");
                    AddNotes();
                    break;
                case "crops":
                    AddSuggest("Crop", "crop", Names(FarmGentSuggestions.Kind.Crop), "Onions, carrots, cover crop...");
                    AddText("Activity / work performed", "task");
                    AddNotes();
                    break;
                case "tools":
                    AddSuggest("Equipment", "equipment", Names(FarmGentSuggestions.Kind.Equipment));
                    AddText("Problem / issue", "problem");
                    AddNotes("What was fixed or noted. Things to buy go on Purchases.");
                    break;
                case "stock": BuildStock(); break;
                case "counts": BuildCounts(); break;
                case "weights": BuildWeights(); break;
                default:
                    FormHost.Children.Add(Muted("This section is no longer captured here."));
                    break;
            }

            // Errors loaded from a validation round-trip must be visible.
            RenderErrors();
            // Must run after the section builder, because it walks `_inputs`, which only now holds
            // the new controls.
            SetFormReadOnly(_formReadOnly);
        }
        finally
        {
            _building = false;
        }
    }

    // ---- field helpers ----------------------------------------------------

    private static TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
        FontSize = 12,
        Margin = new Thickness(0, 8, 0, 3),
    };

    private static TextBlock HintText(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 0),
    };

    /// <summary>
    /// Stores the label under its key, replacing any earlier label for the same key; `RenderErrors`
    /// later fills in its text and visibility.
    /// </summary>
    private TextBlock ErrorLabel(string key)
    {
        var label = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _errorLabels[key] = label;
        return label;
    }

    private static StackPanel Field(string label) =>
        new StackPanel().With(FieldLabel(label));

    /// <summary>
    /// Every box is added to `_inputs` so that `SetFormReadOnly` reaches it; multiline boxes start
    /// at a 58 px minimum height, which callers may override.
    /// </summary>
    private TextBox NewTextBox(string text, bool multiline = false)
    {
        var box = new TextBox { Text = text };
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 58;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        _inputs.Add(box);
        return box;
    }

    /// <summary>A text input bound to one value key (or a callback).</summary>
    private TextBox AddText(string label, string key, string? hint = null,
                            Panel? into = null, Action<string>? onChange = null)
    {
        var field = Field(label);
        var box = NewTextBox(T(key));
        // The box already holds its stored text before this handler is attached, so the initial
        // value is never written back as an edit.
        box.TextChanged += (_, _) =>
        {
            if (_building) return;
            // A supplied callback replaces the default write to `_values[key]`, and in that case
            // `Touched` is not called here.
            if (onChange != null) onChange(box.Text);
            else Update(key, box.Text);
        };
        field.Children.Add(box);
        if (hint != null) field.Children.Add(HintText(hint));
        field.Children.Add(ErrorLabel(key));
        (into ?? FormHost).Children.Add(field);
        return box;
    }

    /// <summary>
    /// No error label is registered for "notes", so any "notes" error appears in the shared
    /// `TxtFormError` line instead.
    /// </summary>
    private void AddNotes(string? hint = null, int lines = 3)
    {
        var field = Field("Notes");
        var box = NewTextBox(T("notes"), multiline: true);
        // Replaces the multiline default: 3 lines gives 57 px and 2 lines gives 38 px.
        box.MinHeight = lines * 19;
        box.TextChanged += (_, _) => { if (!_building) Update("notes", box.Text); };
        field.Children.Add(box);
        if (hint != null) field.Children.Add(HintText(hint));
        FormHost.Children.Add(field);
    }

    private SuggestTextBox AddSuggest(string label, string key,
        IEnumerable<string> suggestions, string? hint = null, Action<string>? onChange = null)
    {
        var field = Field(label);
        // The suggestions are copied into a list once, when the field is built, so later changes
        // to the source sequence do not reach this box.
        var box = new SuggestTextBox { Text = T(key), Suggestions = suggestions.ToList() };
        box.TextEdited += (_, _) =>
        {
            if (_building) return;
            if (onChange != null) onChange(box.Text);
            else Update(key, box.Text);
        };
        _inputs.Add(box);
        field.Children.Add(box);
        if (hint != null) field.Children.Add(HintText(hint));
        field.Children.Add(ErrorLabel(key));
        FormHost.Children.Add(field);
        return box;
    }

    private ComboBox AddSelect(string label, string key, IReadOnlyList<string> options,
                               string placeholder, Action<string>? onChange = null)
    {
        var field = Field(label);
        var combo = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        // The placeholder carries an empty tag, so choosing it stores "" under the key.
        combo.Items.Add(new ComboBoxItem { Content = placeholder, Tag = "" });
        foreach (var option in options)
            combo.Items.Add(new ComboBoxItem { Content = option, Tag = option });

        var current = T(key);
        // A stored value that is missing from the options gets its own item. Without it,
        // `SelectTag` would fall back to the placeholder and the form would look empty even though
        // `_values` still holds the value.
        if (current.Length > 0 && !options.Contains(current))
            combo.Items.Add(new ComboBoxItem { Content = current, Tag = current });

        // The selection is set before the handler is attached, so it never triggers `Update`.
        SelectTag(combo, current);
        combo.SelectionChanged += (_, _) =>
        {
            if (_building) return;
            if (combo.SelectedItem is not ComboBoxItem item) return;
            var value = (string)item.Tag;
            if (onChange != null) onChange(value);
            else Update(key, value);
        };
        _inputs.Add(combo);
        field.Children.Add(combo);
        field.Children.Add(ErrorLabel(key));
        FormHost.Children.Add(field);
        return combo;
    }

    /// <summary>
    /// Selects the first item whose tag equals the value. If none matches, it selects index 0,
    /// which in `AddSelect` is the placeholder.
    /// </summary>
    private static void SelectTag(ComboBox combo, string value)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            if ((string)item.Tag == value)
            {
                combo.SelectedItem = item;
                return;
            }
        }
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Skips the assignment when the text is unchanged. It restores the previous `_building` value
    /// rather than false, so a call made during `BuildForm` does not re-enable handlers partway
    /// through a build.
    /// </summary>
    private void SetBoxText(TextBox? box, string text)
    {
        if (box == null || box.Text == text) return;
        bool was = _building;
        _building = true;
        try { box.Text = text; }
        finally { _building = was; }
    }

    private void SetBoxText(SuggestTextBox? box, string text)
    {
        if (box == null || box.Text == text) return;
        bool was = _building;
        _building = true;
        try { box.Text = text; }
        finally { _building = was; }
    }

    /// <summary>
    /// String arguments convert implicitly to `JsonNode`, so text inputs and `"true"`/`"false"`
    /// flags both pass through here.
    /// </summary>
    private void Update(string key, JsonNode? value)
    {
        _values[key] = value;
        Touched(key);
    }

    private void Touched(string key)
    {
        // Only errors for the edited key are cleared; errors for other fields stay visible until
        // those fields are edited or errors are reloaded.
        _errors = FarmGentRules.ClearFieldErrors(_errors, key);
        RenderErrors();
        _dirty = true;
        // The reload button disappears once there are local edits, and the status line is cleared.
        BtnReload.Visibility = Visibility.Collapsed;
        SetStatus("", false);
    }

    /// <summary>
    /// An error whose key has a registered label shows under that field; the rest are joined with
    /// spaces into `TxtFormError`. For example, errors for "minTemp" and "notes" put the first
    /// under its box and the second in the shared line.
    /// </summary>
    private void RenderErrors()
    {
        foreach (var (key, label) in _errorLabels)
        {
            bool has = _errors.TryGetValue(key, out var message);
            label.Text = has ? message! : "";
            label.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }
        var unmapped = _errors
            .Where(pair => !_errorLabels.ContainsKey(pair.Key))
            .Select(pair => pair.Value)
            .ToList();
        TxtFormError.Text = string.Join(" ", unmapped);
        TxtFormError.Visibility = unmapped.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetFormReadOnly(bool readOnly)
    {
        _formReadOnly = readOnly;
        foreach (var input in _inputs)
        {
            // The total box also stays read-only while `TotalIsDerived` reports true, even when
            // the form itself is editable.
            if (input is TextBox box)
                box.IsReadOnly = readOnly ||
                    (ReferenceEquals(box, _totalBox) && TotalIsDerived());
            else if (input is SuggestTextBox suggest) suggest.IsReadOnly = readOnly;
            else input.IsEnabled = !readOnly;
        }
    }

    // ---- catalog sections -------------------------------------------------

    private void BuildWeather()
    {
        // Two equal columns separated by a 12 px gap column; the right panel goes in column 2 so
        // the gap stays empty.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        FormHost.Children.Add(grid);

        AddText("Minimum temperature (°C)", "minTemp", null, left);
        AddText("Maximum temperature (°C)", "maxTemp", null, right);
        AddText("Rainfall, previous 24h at 07:00 (mm)", "rainfall07");

        var check = new CheckBox
        {
            Content = "Rainfall not measured",
            IsChecked = FarmGentJs.IsString(_values, "rainNotMeasured", "true"),
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The flag is stored as the string "true" or "false", matching the `IsString` check used
        // to seed `IsChecked`.
        check.Click += (_, _) => { if (!_building) Update("rainNotMeasured", check.IsChecked == true ? "true" : "false"); };
        _inputs.Add(check);
        FormHost.Children.Add(check);

        var observation = Field("Manual observation");
        var box = NewTextBox(T("observation"), multiline: true);
        box.TextChanged += (_, _) => { if (!_building) Update("observation", box.Text); };
        observation.Children.Add(box);
        FormHost.Children.Add(observation);

        FormHost.Children.Add(HintText("Measured 0 mm and \"not measured\" are stored as different facts."));
    }

    /// <summary>
    /// Returns the stored runs array, or creates and stores a single blank run when it is absent.
    /// That matches the one blank run `BuildWatering` shows when no array exists yet.
    /// </summary>
    private JsonArray Runs()
    {
        var runs = FarmGentJs.ArrayOf(_values, "runs");
        if (runs != null) return runs;
        var fresh = new JsonArray(new JsonObject { ["source"] = "", ["block"] = "", ["start"] = "", ["end"] = "" });
        _values["runs"] = fresh;
        return fresh;
    }

    private void BuildWatering()
    {
        FormHost.Children.Add(HintText("Add multiple runs when a source or block changes."));
        var runs = FarmGentJs.ArrayOf(_values, "runs");
        // With no runs array, one blank run is displayed without writing anything; the array is
        // only created through `Runs()` when a button is used.
        int count = runs?.Count ?? 1;
        for (int i = 0; i < count; i++)
        {
            // The loop variable is copied so that each Remove handler captures its own index
            // rather than the final loop value.
            int index = i;
            var run = runs?[i] as JsonObject;
            var panel = new StackPanel();
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            // A Remove button appears only when more than one run is shown, so the form never
            // offers to remove the last remaining run.
            if (count > 1)
            {
                var remove = SmallButton("Remove");
                DockPanel.SetDock(remove, Dock.Right);
                // The run is removed, its error cleared, and the form rebuilt so that indices and
                // "Run n" headings renumber. Removing run 2 of 3 leaves runs labelled 1 and 2.
                remove.Click += (_, _) => { Runs().RemoveAt(index); Touched("runs"); BuildForm(); };
                _inputs.Add(remove);
                header.Children.Add(remove);
            }
            header.Children.Add(new TextBlock
            {
                Text = $"Run {index + 1}",
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(header);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            // Grid row 0 holds source and block, row 1 holds start and end, and column 2 is the
            // right column after the gap.
            AddRunField(grid, 0, 0, "Water source", index, "source", FarmGentJs.Text(run, "source"));
            AddRunField(grid, 0, 2, "Block / field", index, "block", FarmGentJs.Text(run, "block"));
            AddRunField(grid, 1, 0, "Start", index, "start", FarmGentJs.Text(run, "start"), "24-hour time, for example 06:30");
            AddRunField(grid, 1, 2, "End", index, "end", FarmGentJs.Text(run, "end"), "24-hour time, for example 08:00");
            panel.Children.Add(grid);
            FormHost.Children.Add(new Border
            {
                Child = panel,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 8, 10, 10),
                Margin = new Thickness(0, 6, 0, 0),
            });
        }
        // One error label covers the whole runs list; `Touched("runs")` from Add or Remove clears
        // its message.
        FormHost.Children.Add(ErrorLabel("runs"));

        var addRun = SmallButton("+ Add watering run");
        addRun.HorizontalAlignment = HorizontalAlignment.Left;
        addRun.Margin = new Thickness(0, 8, 0, 0);
        addRun.Click += (_, _) =>
        {
            // Appends a blank run with the same four keys as the initial run, then rebuilds so the
            // new run gets its own fields.
            Runs().Add(new JsonObject { ["source"] = "", ["block"] = "", ["start"] = "", ["end"] = "" });
            Touched("runs");
            BuildForm();
        };
        _inputs.Add(addRun);
        FormHost.Children.Add(addRun);

        // Watering notes are shorter than the default, at a two-line minimum height.
        AddNotes(null, 2);
    }

}

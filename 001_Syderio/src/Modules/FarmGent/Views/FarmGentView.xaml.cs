/*
 * Builds the entry forms for stock, group counts and weight records inside a WPF control, and
 * renders the day's to-do and purchase lists. Every field writes back through Update or Touched,
 * and each handler ignores changes while _building is set, so text filled in by code is not taken
 * as an edit. The stock and count forms keep derived values (unit, final quantity, herd total) in
 * step with what is typed, and overwrite a value only while it still holds what the form derived
 * last time. The lists are rebuilt from the day's list items on each render.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;

namespace Syderio.Modules.FarmGent.Views;

public partial class FarmGentView : UserControl
{
    /// <summary>
    /// Adds a text box bound to one field of the run at position index in the "runs" array, with an
    /// error label keyed like "run-0-start".
    /// </summary>
    private void AddRunField(Grid grid, int row, int column, string label, int index,
        string key, string value, string? tooltip = null)
    {
        var panel = Field(label);
        var box = NewTextBox(value);
        if (tooltip is not null) box.ToolTip = tooltip;
        box.TextChanged += (_, _) =>
        {
            if (_building) return;
            var runs = Runs();
            // Pads with blank runs so the write lands at index; with one run stored and index 2,
            // two blank runs are appended, giving three.
            while (runs.Count <= index)
                runs.Add(new JsonObject
                {
                    ["source"] = "", ["block"] = "", ["start"] = "", ["end"] = ""
                });
            // A slot that is not an object is replaced by an empty one, so the field write cannot
            // fail.
            if (runs[index] is not JsonObject run)
            {
                run = new JsonObject();
                runs[index] = run;
            }

            run[key] = box.Text;
            // Touched gets the whole array's key, not the single field's.
            Touched("runs");
        };
        panel.Children.Add(box);
        panel.Children.Add(ErrorLabel($"run-{index}-{key}"));
        Grid.SetRow(panel, row);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }

    private Button SmallButton(string text)
    {
        // FindResource throws if no "FarmButton" style can be found.
        return new Button
        {
            Content = text,
            Style = (Style)FindResource("FarmButton"),
            Padding = new Thickness(10, 3, 10, 3)
        };
    }

    // ------------------------------------------------------------------- Stock

    /// <summary>Item suggestions also include the day's purchase titles.</summary>
    private void BuildStock()
    {
        // Only purchase-kind items are used, and only their titles go into the item options.
        var farmItems = (_day?.ListItems ?? Array.Empty<FarmListItem>())
            .Where(i => i.Kind == "purchase").Select(i => i.Title);
        var itemOptions = FarmGentStock.StockItemOptions(Names(FarmGentSuggestions.Kind.StockItem), farmItems);
        _itemBox = AddSuggest("Item", "item", itemOptions, null, value => StockChange("item", value));
        // Unit suggestions depend on the item already in the form and are refreshed in StockChange
        // when the item changes.
        _unitBox = AddSuggest("Unit", "unit", FarmGentStock.UnitsFor(_stockRows, T("item")), "L, kg, bags, bales...",
            value => StockChange("unit", value));
        _estimateLine = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253)), FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        FormHost.Children.Add(_estimateLine);
        AddText("Usage", "usage", null, null, value => StockChange("usage", value));
        _overdrawnLine = HintText("More was used than the estimate. Check the final quantity.");
        _overdrawnLine.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
        FormHost.Children.Add(_overdrawnLine);
        _closingBox = AddText("Final quantity", "closing",
            "Estimate minus usage. Change it if the real count is different.");
        AddNotes(null, 3);
        // Called last because RefreshStockLines does nothing until both hint lines exist.
        RefreshStockLines();
    }

    /// <summary>Recommends the unit and the final quantity as the item, unit and
    /// usage are typed, and recommends again only while they still hold what the
    /// app suggested itself.</summary>
    private void StockChange(string key, string value)
    {
        // The old values are read before Update so that the proposal they produced can be compared
        // with the current final quantity.
        var previousItem = T("item");
        var previousUnit = T("unit");
        var previousUsage = T("usage");
        var previousClosing = T("closing");
        var item = key == "item" ? value : previousItem;
        var unit = key == "unit" ? value : previousUnit;
        var usage = key == "usage" ? value : previousUsage;
        Update(key, value);

        // The unit is filled only when it is blank or still equals _autoUnit, the last unit the
        // form set itself, so a typed unit is kept.
        if (key == "item" && (previousUnit.Trim().Length == 0 || previousUnit == _autoUnit))
        {
            // An item with no earlier unit gives an empty suggestion.
            var suggested = FarmGentStock.LastUnitFor(_stockRows, value) ?? "";
            if (suggested != previousUnit)
            {
                unit = suggested;
                Update("unit", suggested);
                SetBoxText(_unitBox, suggested);
            }
            // Stored even when the box did not change, so later item changes can still recognise
            // this unit as automatic.
            _autoUnit = suggested;
        }

        var earlier = Proposed(previousItem, previousUnit, previousUsage);
        var proposed = Proposed(item, unit, usage);
        // With an estimate of 20 and usage 5, closing holds the proposal for 15; if usage becomes
        // 7, closing still matches that earlier proposal and becomes 13, but a typed 14 would be
        // kept.
        if (previousClosing.Length == 0 || previousClosing == earlier)
        {
            if (previousClosing != proposed)
            {
                Update("closing", proposed);
                SetBoxText(_closingBox, proposed);
            }
        }

        // Null until BuildStock has run.
        if (_unitBox is not null)
            _unitBox.Suggestions = FarmGentStock.UnitsFor(_stockRows, item);
        RefreshStockLines();
    }

    private StockBalanceResult EstimateFor(string item, string unit)
    {
        // A blank item or unit skips the lookup and gives no balance and no date.
        if (item.Trim().Length == 0 || unit.Trim().Length == 0) return new StockBalanceResult(null, null);
        var countedAt = T("countedAt");
        // The entry id, the day label and the counted-at value (null when blank) go to
        // StockBalance along with the item and unit.
        return FarmGentStock.StockBalance(_stockRows, item, unit, _entryId.ToString(),
            FarmGentDayLabel.Format(_date), countedAt.Length > 0 ? countedAt : null);
    }

    /// <summary>The estimate minus usage, or the whole estimate when usage is
    /// blank; empty when usage cannot be read.</summary>
    private string Proposed(string item, string unit, string usage)
    {
        // No balance yields an empty proposal.
        var balance = EstimateFor(item, unit).Balance;
        // Blank usage counts as zero; text that cannot be read gives null, which also yields an
        // empty proposal, as does negative usage.
        var used = usage.Trim().Length > 0 ? FarmGentStock.StockNumber(usage) : 0;
        // The result is clamped at zero: an estimate of 10 with usage 12 proposes 0.
        return balance is not null && used is not null && used >= 0
            ? FarmGentStock.FormatAmount(Math.Max(0, balance.Value - used.Value))
            : "";
    }

    private void RefreshStockLines()
    {
        // Returns early when the stock form is not the one on screen.
        if (_estimateLine is null || _overdrawnLine is null) return;
        var item = T("item");
        var unit = T("unit");
        var estimate = EstimateFor(item, unit);
        _estimateLine.Visibility = item.Trim().Length > 0 && unit.Trim().Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The text is set even while the line is collapsed.
        _estimateLine.Text = estimate.Balance is { } balance
            ? $"Estimated: {FarmGentStock.FormatAmount(balance)} {unit}" +
              (estimate.AsOf is null ? "" : $" (from {FarmGentSummary.ShortDate(estimate.AsOf)})")
            : "No earlier stock for this item";
        var usage = FarmGentStock.StockNumber(T("usage"));
        // Shown only when both numbers can be read and usage is larger; an estimate of 10 with
        // usage 12 shows the warning.
        var overdrawn = estimate.Balance is { } left && usage is { } used && used > left;
        _overdrawnLine.Visibility = overdrawn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Whether the sheep and goat counts add up to a total.</summary>
    private bool TotalIsDerived()
    {
        var sheep = FarmGentRules.CountOf(_values, "Sheep");
        var goats = FarmGentRules.CountOf(_values, "Goats");
        // True only when HerdTotal can combine the two counts into a total.
        return FarmGentDayLabel.HerdTotal(sheep, goats) is not null;
    }

    // ------------------------------------------------------------ Group Counts

    private void BuildCounts()
    {
        // Five columns: total, the "OR" label, sheep, a 12-pixel gap and goats.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var totalPanel = Field("Total count");
        _totalBox = NewTextBox(T("totalHerd"));
        // The total box writes straight to totalHerd; SetSpecies may overwrite it or make it
        // read-only.
        _totalBox.TextChanged += (_, _) => { if (!_building) Update("totalHerd", _totalBox!.Text); };
        totalPanel.Children.Add(_totalBox);
        totalPanel.Children.Add(ErrorLabel("totalHerd"));
        grid.Children.Add(totalPanel);

        var or = new TextBlock
        {
            Text = "OR",
            Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(14, 30, 14, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(or, 1);
        grid.Children.Add(or);

        var sheepPanel = Field("Sheep");
        // The species boxes start from the counts stored in the entries.
        var sheepBox = NewTextBox(FarmGentRules.CountOf(_values, "Sheep"));
        sheepPanel.Children.Add(sheepBox);
        sheepPanel.Children.Add(ErrorLabel("sheep"));
        Grid.SetColumn(sheepPanel, 2);
        grid.Children.Add(sheepPanel);

        var goatsPanel = Field("Goats");
        var goatsBox = NewTextBox(FarmGentRules.CountOf(_values, "Goats"));
        goatsPanel.Children.Add(goatsBox);
        goatsPanel.Children.Add(ErrorLabel("goats"));
        Grid.SetColumn(goatsPanel, 4);
        grid.Children.Add(goatsPanel);

        // The species entries are authoritative; the total derives from them
        // while they add up, and stops the moment one stops making an exact
        // whole — then it is the alternative again and is typed.
        sheepBox.TextChanged += (_, _) => { if (!_building) SetSpecies(sheepBox.Text, goatsBox.Text); };
        goatsBox.TextChanged += (_, _) => { if (!_building) SetSpecies(sheepBox.Text, goatsBox.Text); };

        FormHost.Children.Add(grid);
        AddNotes(null, 2);
    }

    private void SetSpecies(string sheep, string goats)
    {
        // The old total is worked out before the entries are replaced, so it can be told apart
        // from a typed total.
        var previousDerived = FarmGentDayLabel.HerdTotal(FarmGentRules.CountOf(_values, "Sheep"),
            FarmGentRules.CountOf(_values, "Goats"));
        // Both species are always written together, as the raw text of the boxes.
        Update("entries", new JsonArray
        {
            new JsonObject { ["species"] = "Sheep", ["count"] = sheep },
            new JsonObject { ["species"] = "Goats", ["count"] = goats }
        });
        // With sheep 3 and goats 4 the total becomes 7; if goats then becomes "x", the total still
        // equals the previous 7, so the else branch clears it.
        if (FarmGentDayLabel.HerdTotal(sheep, goats) is { } total)
        {
            Update("totalHerd", total);
            SetBoxText(_totalBox, total);
        }
        else if (previousDerived is not null && T("totalHerd") == previousDerived)
        {
            // Cleared only when the total still holds the old derived value, so a total typed by
            // hand survives.
            Update("totalHerd", "");
            SetBoxText(_totalBox, "");
        }

        // The total can be typed only while the species counts do not add up and the form is
        // writable.
        if (_totalBox is not null) _totalBox.IsReadOnly = _formReadOnly || FarmGentDayLabel.HerdTotal(sheep, goats) is not null;
    }

    // --------------------------------------------------------- Weight Recording

    private void BuildWeights()
    {
        AddSuggest("Animal number", "tag", Names(FarmGentSuggestions.Kind.AnimalTag),
            null, ChangeTag);
        // "Not given" is passed as the select's empty choice.
        _weightSpecies = AddSelect("Species", "species", FarmGentRules.WeightSpecies,
            "Not given", null);
        _lastWeightLine = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253)),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0)
        };
        FormHost.Children.Add(_lastWeightLine);
        AddText("Weight (kg)", "weight");
        AddNotes(null, 3);
        RefreshLastWeight();
    }

    private void ChangeTag(string tag)
    {
        Update("tag", tag);
        // Looks up the tag's last weight, passing the day label and this entry's id.
        var last = FarmGentWeights.LastWeightFor(_weightRows, tag, FarmGentDayLabel.Format(_date),
            _entryId.ToString());
        // The species is filled only when it is blank and the stored species is one the select
        // offers.
        if (last is not null && FarmGentRules.WeightSpecies.Contains(last.Species) && T("species").Length == 0)
        {
            Update("species", last.Species);
            if (_weightSpecies is not null)
            {
                // _building is set while the select changes so its handler ignores the change; the
                // old value is restored in finally, which also keeps an outer build in progress.
                var building = _building;
                _building = true;
                try { SelectTag(_weightSpecies, last.Species); }
                finally { _building = building; }
            }
        }
        RefreshLastWeight();
    }

    private void RefreshLastWeight()
    {
        if (_lastWeightLine is null) return;
        // Uses the tag stored in the form, so it follows ChangeTag's Update.
        var previous = FarmGentWeights.LastWeightFor(_weightRows, T("tag"),
            FarmGentDayLabel.Format(_date), _entryId.ToString());
        _lastWeightLine.Text = previous is not null
            ? $"Last weight: {previous.Weight} kg on {FarmGentSummary.ShortDate(previous.Date)}"
            : "No earlier weight";
    }

    // -------------------------------------------------------- To do and Purchases

    private IReadOnlyList<FarmListItem> ListItems => _day?.ListItems ?? Array.Empty<FarmListItem>();

    /// <summary>
    /// Adding is allowed only online, with a day loaded, when the farm can capture and no list
    /// action is running.
    /// </summary>
    private bool ListsWritable => _online && _day is not null && _farm.CanCapture && !_listBusy;

    private void RenderLists()
    {
        // Both lists are sorted with the service's ListOrder comparer.
        var todo = ListItems.Where(i => i.Kind == "todo").OrderBy(i => i, FarmGentService.ListOrder).ToList();
        var purchases = ListItems.Where(i => i.Kind == "purchase").OrderBy(i => i, FarmGentService.ListOrder).ToList();

        TxtTodoHeading!.Text = _todoArchive ? "Done" : "To do";
        BtnTodoArchive!.Content = _todoArchive ? "Back to to do" : $"Done items ({todo.Count(i => i.Done)})";
        TodoAddRow!.Visibility = _todoArchive ? Visibility.Collapsed : Visibility.Visible;
        TodoAddRow.IsEnabled = ListsWritable;
        TodoHost!.Children.Clear();
        // The archive view shows done items and the normal view shows the rest.
        var todoVisible = todo.Where(i => i.Done == _todoArchive).ToList();
        foreach (var item in todoVisible) TodoHost.Children.Add(ListRow(item, _todoArchive));
        if (todoVisible.Count == 0)
            TodoHost.Children.Add(Muted(_todoArchive ? "No done items yet." : "Nothing on the to do list yet."));

        TxtPurchaseHeading!.Text = _purchaseArchive ? "Delivered" : "Purchases";
        BtnPurchaseArchive!.Content = _purchaseArchive ? "Back to purchases" : $"Delivered items ({purchases.Count(i => i.Delivered)})";
        PurchaseAddRow!.Visibility = _purchaseArchive ? Visibility.Collapsed : Visibility.Visible;
        PurchaseAddRow.IsEnabled = ListsWritable;
        // Purchase titles are suggested from the same stock-item names as the stock form.
        TxtPurchaseTitle!.Suggestions = Names(FarmGentSuggestions.Kind.StockItem);
        PurchaseHost!.Children.Clear();

        // The archive lists delivered items only; the normal view splits undelivered ones into
        // groups.
        if (_purchaseArchive)
        {
            var delivered = purchases.Where(i => i.Delivered).ToList();
            foreach (var item in delivered) PurchaseHost.Children.Add(ListRow(item, true));
            if (delivered.Count == 0) PurchaseHost.Children.Add(Muted("No delivered items yet."));
        }
        else
            foreach (var group in PurchaseGroups(purchases))
            {
                PurchaseHost.Children.Add(new TextBlock
                {
                    Text = $"{group.heading} ({group.items.Count})", Foreground = Muted(),
                    FontSize = 11, Margin = new Thickness(2, 8, 0, 4)
                });
                foreach (var item in group.items) PurchaseHost.Children.Add(ListRow(item, false));
                // An empty group still shows its heading with a count of zero.
                if (group.items.Count == 0) PurchaseHost.Children.Add(Muted("Nothing here."));
            }

        // The detail panel is not redrawn while it is being edited, so typed changes are not
        // replaced.
        if (!_detailEditing) RenderDetail();
    }

    private static List<(string heading, List<FarmListItem> items)> PurchaseGroups(IEnumerable<FarmListItem> purchases)
    {
        // Delivered items are dropped; the two groups come in a fixed order and may be empty.
        var list = purchases.Where(i => !i.Delivered).ToList();
        return new List<(string, List<FarmListItem>)>
        {
            ("To buy", list.Where(i => !i.Purchased).ToList()),
            ("Bought, not yet on the farm", list.Where(i => i.Purchased).ToList())
        };
    }
}

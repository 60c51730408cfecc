using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;
using MessageBox = System.Windows.MessageBox;

namespace Syderio.Modules.FarmGent.Views;

public partial class FarmGentView : UserControl
{
    /// <summary>
    /// One matching list (todos or purchases) sorted by the archive rule, so
    /// the detail column's up/down buttons can swap an item with its visible
    /// neighbour. A delivered purchase is compared among deliveries only;
    /// an open one only within its own purchase group.
    /// </summary>
    private List<FarmListItem> SiblingsOf(FarmListItem item)
    {
        // Both the kind filter and the sort happen before any split, so every subset below keeps
        // the ListOrder order that the move buttons depend on.
        List<FarmListItem> all = ListItems
            .Where(i => i.Kind == item.Kind)
            .OrderBy(i => i, FarmGentService.ListOrder)
            .ToList();
        if (item.Kind == "todo")
        {
            return all.Where(i => i.Done == item.Done).ToList();
        }
        if (item.Delivered)
        {
            return all.Where(i => i.Delivered).ToList();
        }
        // First throws if no purchase group holds this item, so an open purchase must be in the
        // same list that PurchaseGroups splits.
        return PurchaseGroups(all)
            .First(g => g.items.Any(i => i.Id == item.Id))
            .items;
    }

    private FrameworkElement ListRow(FarmListItem item, bool archived)
    {
        Grid row = new() { Margin = new Thickness(0, 1, 0, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        // Only set on the open branch below; the archive branch never
        // uses it (an archived row has no interactive tick).
        CheckBox? tick = null;

        FrameworkElement indicator;
        if (archived)
        {
            Button undo = new() { Content = "Undo", Style = (Style)FindResource("FarmButton") };
            undo.Padding = new Thickness(8, 2, 8, 2);
            // The button is still built when the list is read-only, so the row keeps its layout,
            // but it stays disabled.
            undo.IsEnabled = ListsWritable;
            undo.Click += async (_, _) =>
            {
                await SafeAsync(() => PatchItemAsync(item, new FarmListPatch
                {
                    // Undo returns the row to the live view.
                    Done = item.Kind == "todo" ? false : null,
                    Purchased = item.Kind == "purchase" ? false : null,
                    Delivered = item.Kind == "purchase" ? false : null,
                }));
            };
            indicator = undo;
        }
        else
        {
            CheckBox cb = new()
            {
                IsChecked = item.Kind == "purchase" && item.Purchased,
                IsEnabled = ListsWritable,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = item.Kind == "todo" ? "Mark done" : item.Purchased ? "Mark delivered" : "Mark bought",
                LayoutTransform = new System.Windows.Media.ScaleTransform(1.3, 1.3)
            };
            tick = cb;
            cb.Click += async (_, _) =>
            {
                await SafeAsync(() => TickAsync(item));
            };
            indicator = cb;
        }
        indicator.Margin = new Thickness(2, 0, 8, 0);
        row.Children.Add(indicator);

        StackPanel text = new() { Orientation = Orientation.Horizontal };
        text.Children.Add(new TextBlock
        {
            Text = item.Title,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 360
        });
        if (item.Quantity.Length > 0)
        {
            text.Children.Add(new TextBlock
            {
                Text = item.Quantity,
                Foreground = Muted(),
                FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0)
            });
        }
        // Bought, not yet delivered to the farm: an open purchase whose
        // bought tick already ran, carrying the design's teal badge.
        if (item.Kind == "purchase" && item.Purchased && !item.Delivered)
        {
            text.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(6, 95, 70)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(8, 0, 0, 0),
                Child = new TextBlock { Text = "bought", Foreground = System.Windows.Media.Brushes.White, FontSize = 10 }
            });
        }
        if (item.Notes.Length > 0)
        {
            text.Children.Add(new TextBlock
            {
                Text = "notes",
                Foreground = Muted(),
                FontSize = 10,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // Clicking anywhere on the item (not on the tick or an action
        // button) selects it into the detail column beside the lists.
        Border card = new()
        {
            Child = text,
            Padding = new Thickness(6, 5, 6, 5),
            CornerRadius = new CornerRadius(4),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = (_selectedListId is { } selected && item.Id == selected)
                ? new SolidColorBrush(Color.FromRgb(76, 29, 149))
                : new SolidColorBrush(Color.FromRgb(30, 30, 46))
        };
        // Selecting an item always leaves edit mode, so the editor never stays open for a
        // different item than the one shown.
        card.MouseLeftButtonUp += (_, _) =>
        {
            _selectedListId = item.Id;
            // Changing selection drops any half-typed edit without saving it.
            _detailEditing = false;
            RenderLists();
        };
        Grid.SetColumn(card, 1);
        row.Children.Add(card);
        return row;
    }

    /// <summary>
    /// The selected item in full: its notes, dates and order, with the
    /// editing, completion and move controls the design puts in the right
    /// column. An archived or finished selection still shows, just read-only.
    /// </summary>
    private void RenderDetail()
    {
        DetailHost.Children.Clear();
        FarmListItem? item = _selectedListId is { } id
            ? ListItems.FirstOrDefault(i => i.Id == id)
            : null;
        if (item is null)
        {
            DetailHost.Children.Add(Muted("Click an item to see its notes, dates and order."));
            return;
        }

        bool todo = item.Kind == "todo";
        bool finished = todo ? item.Done : item.Delivered;
        string stateLine = todo
            ? item.Done ? "Done" : "To do"
            : item.Delivered ? "Delivered to farm"
            : item.Purchased ? "Bought, not yet on the farm"
            : "To buy";
        DetailHost.Children.Add(new TextBlock
        {
            Text = item.Title,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        DetailHost.Children.Add(new TextBlock
        {
            Text = stateLine,
            Foreground = Muted(),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 8)
        });

        // Edit mode swaps the read-only fields and buttons for the form, keeping the title and
        // state line above it.
        if (_detailEditing)
        {
            RenderDetailEditor(item);
            return;
        }

        // A purchase adds the quantity line first, the order the design's
        // detail card uses.
        if (!todo)
        {
            DetailHost.Children.Add(FieldLabel("Quantity"));
            DetailHost.Children.Add(Value(item.Quantity.Length > 0 ? item.Quantity : "Not given"));
        }
        DetailHost.Children.Add(FieldLabel("Notes"));
        DetailHost.Children.Add(Value(item.Notes.Length > 0 ? item.Notes : "No notes"));
        DetailHost.Children.Add(FieldLabel("History"));
        DetailHost.Children.Add(Value(item.CreatedAt is { } createdAt
            ? "Added " + ListDate(createdAt, withTime: false)
            : "Added date unavailable"));
        // Each audit line appears only when its flag is set. A missing timestamp shows "awaiting
        // sync" rather than hiding the line.
        if (item.Done)
        {
            DetailHost.Children.Add(Value(Audit("Completed", item.DoneAt)));
        }
        if (item.Purchased)
        {
            DetailHost.Children.Add(Value(Audit("Purchased", item.PurchasedAt)));
        }
        if (item.Delivered)
        {
            DetailHost.Children.Add(Value(Audit("Delivered", item.DeliveredAt)));
        }

        StackPanel rows = new() { Margin = new Thickness(0, 12, 0, 0) };
        bool writable = ListsWritable;
        rows.Children.Add(DetailButton("Edit", writable, () =>
        {
            _detailEditing = true;
            RenderDetail();
            return Task.CompletedTask;
        }));
        if (todo)
        {
            rows.Children.Add(DetailButton(item.Done ? "Not done yet" : "Mark done", writable,
                () => PatchItemAsync(item, new FarmListPatch { Done = !item.Done }), accent: !item.Done));
        }
        else
        {
            // Buying can't be undone once the purchase is delivered. Clear the delivery first.
            rows.Children.Add(DetailButton(item.Purchased ? "Not bought yet" : "Mark bought",
                writable && !item.Delivered, () => PatchItemAsync(item, new FarmListPatch { Purchased = !item.Purchased }),
                accent: !item.Purchased));
            // Delivery from this column opens the same add-to-stock choice
            // as the tick; un-delivering only clears the flag on the row.
            rows.Children.Add(DetailButton(item.Delivered ? "Not delivered yet" : "Mark delivered",
                writable && item.Purchased, () => item.Delivered
                    ? PatchItemAsync(item, new FarmListPatch { Delivered = false })
                    : DeliverAsync(item), accent: !item.Delivered && item.Purchased));
        }
        // Finished items get no move buttons, because their archived position is not ordered from
        // this column.
        if (!finished)
        {
            // The move buttons swap with the item's visible neighbour, so
            // the what-you-see-is-the-order rule holds: never past the edge
            // of the current view, never past an archived row.
            List<FarmListItem> siblings = SiblingsOf(item);
            int at = siblings.FindIndex(i => i.Id == item.Id);
            UniformGrid moves = new() { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
            // Moving up needs a neighbour above. At 0, or at -1 when the item was not found, the
            // button stays disabled.
            Button up = DetailButton("Move up", writable && at > 0, () => MoveItemAsync(item, -1));
            // The at >= 0 check keeps Move down disabled when the item is missing from its sibling
            // list (index -1), where at < Count - 1 alone would still pass.
            Button down = DetailButton("Move down", writable && at >= 0 && at < siblings.Count - 1,
                () => MoveItemAsync(item, 1));
            up.Margin = new Thickness(0, 0, 3, 0);
            down.Margin = new Thickness(3, 0, 0, 0);
            moves.Children.Add(up);
            moves.Children.Add(down);
            rows.Children.Add(moves);
        }
        DetailHost.Children.Add(rows);
    }

    /// <summary>
    /// The detail column's edit form. Purchases keep their stock suggestions
    /// on the title; Save sends one patch and re-renders the lists.
    /// </summary>
    private void RenderDetailEditor(FarmListItem item)
    {
        bool purchase = item.Kind == "purchase";
        DetailHost.Children.Add(FieldLabel("Title"));
        SuggestTextBox? suggestTitle = null;
        TextBox? plainTitle = null;
        if (purchase)
        {
            suggestTitle = new SuggestTextBox
            {
                Text = item.Title,
                MaxLength = 500,
                Suggestions = Names(FarmGentSuggestions.Kind.StockItem)
            };
            DetailHost.Children.Add(suggestTitle);
        }
        else
        {
            plainTitle = new TextBox { Text = item.Title, MaxLength = 500 };
            DetailHost.Children.Add(plainTitle);
        }

        TextBox? quantity = null;
        if (purchase)
        {
            DetailHost.Children.Add(FieldLabel("Quantity"));
            quantity = new TextBox { Text = item.Quantity };
            DetailHost.Children.Add(quantity);
        }

        DetailHost.Children.Add(FieldLabel("Notes"));
        TextBox notes = new() { Text = item.Notes, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 76 };
        DetailHost.Children.Add(notes);

        TextBlock error = new()
        {
            Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0)
        };
        DetailHost.Children.Add(error);

        UniformGrid buttons = new() { Columns = 2, Margin = new Thickness(0, 10, 0, 0) };
        Button save = DetailButton("Save", ListsWritable, async () =>
        {
            // Exactly one of the two title boxes exists, set by the item's kind. The empty
            // fallback covers neither being set.
            string title = (suggestTitle?.Text ?? plainTitle?.Text ?? "").Trim();
            if (title.Length == 0)
            {
                error.Text = "Add a title first.";
                return;
            }
            // The title is trimmed but the notes are sent as typed, keeping their line breaks and
            // spacing.
            FarmListPatch patch = new() { Title = title, Notes = notes.Text };
            if (purchase)
            {
                patch.Quantity = (quantity?.Text ?? "").Trim();
            }
            // Edit mode is left only when the patch succeeds. On failure the form stays open with
            // the typed values, and PatchItemAsync has already shown the error.
            if (await PatchItemAsync(item, patch))
            {
                _detailEditing = false;
                RenderLists();
            }
        }, accent: true);
        save.Margin = new Thickness(0, 0, 3, 0);
        // Cancel stays enabled even when the list is read-only, so the user can always leave the
        // editor.
        Button cancel = DetailButton("Cancel", true, () =>
        {
            _detailEditing = false;
            RenderDetail();
            return Task.CompletedTask;
        });
        cancel.Margin = new Thickness(3, 0, 0, 0);
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        DetailHost.Children.Add(buttons);
    }

    /// <summary>
    /// A detail-column action button, at full width.
    /// </summary>
    private Button DetailButton(string text, bool enabled, Func<Task> action, bool accent = false)
    {
        Button button = new()
        {
            Content = text,
            Style = (Style)FindResource(accent ? "AccentButton" : "FarmButton"),
            IsEnabled = enabled,
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        // Every detail action runs through SafeAsync, so an unhandled error from a patch or move
        // goes there rather than crashing the click handler.
        button.Click += async (_, _) => await SafeAsync(action);
        return button;
    }

    private static TextBlock Value(string text) => new()
    {
        Text = text,
        Foreground = System.Windows.Media.Brushes.White,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 2)
    };

    /// <summary>
    /// A list date the operator recognises: day, month, year, in farm time
    /// (a fixed +02:00 offset) rather than UTC.
    /// </summary>
    private static string ListDate(DateTimeOffset at, bool withTime)
    {
        // Farm time uses a fixed two-hour offset with no daylight change. For example, 22:30 UTC
        // on 1 Mar shows as 02 Mar 2025, 00:30.
        DateTimeOffset farm = at.ToOffset(TimeSpan.FromHours(2));
        // The en-GB culture fixes the month names and day-first order, whatever the machine's
        // locale.
        return farm.ToString(withTime ? "dd MMM yyyy, HH:mm" : "dd MMM yyyy",
            System.Globalization.CultureInfo.GetCultureInfo("en-GB"));
    }

    private static string Audit(string label, DateTimeOffset? at) =>
        at is { } time
            ? $"{label} {ListDate(time, withTime: true)}"
            : $"{label} date awaiting sync";

    /// <summary>
    /// The design's one tick: a todo toggles done, an open purchase is
    /// marked bought, and a bought one opens the delivery screen rather
    /// than ticking a third time.
    /// </summary>
    private Task TickAsync(FarmListItem item)
    {
        // A bought purchase never gets a Purchased patch here. Its next tick always goes through
        // the delivery path, so a delivery can't skip the stock offer.
        if (item.Kind == "purchase" && item.Purchased)
        {
            return DeliverAsync(item);
        }
        return PatchItemAsync(item, item.Kind == "todo"
            ? new FarmListPatch { Done = true }
            : new FarmListPatch { Purchased = true });
    }

    /// <summary>
    /// Delivers a purchase to the farm, offering the operator a farm-stock
    /// row if no matching one exists yet.
    /// </summary>
    private async Task DeliverAsync(FarmListItem item)
    {
        // This is checked again here because the detail column and the tick both reach this
        // method, and the list may have become read-only since the button was drawn.
        if (!ListsWritable)
        {
            return;
        }
        ShowListError(null);
        StockDeliveryOffer offer;
        try
        {
            offer = await _service.PrepareDeliveryAsync(item);
        }
        catch (Exception ex) when (IsCloudError(ex))
        {
            // If the stock check fails, nothing is patched, so the purchase stays bought and
            // undelivered.
            ShowListError("Could not check the stock: " + ex.Message);
            return;
        }
        // No match to offer or one already on the shelf: either way the
        // delivery itself needs no decision from the operator.
        if (offer is null || offer.AlreadyOnStock)
        {
            // No dialog is shown in this case. The delivery is a plain flag patch, the same as
            // choosing JustDeliver.
            await PatchItemAsync(item, new FarmListPatch { Delivered = true });
            return;
        }
        AddToStockDialog dialog = new(offer) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        // Any choice not listed, such as closing the dialog, changes nothing and leaves the
        // purchase bought but not delivered.
        switch (dialog.Choice)
        {
            case AddToStockChoice.JustDeliver:
                await PatchItemAsync(item, new FarmListPatch { Delivered = true });
                break;
            case AddToStockChoice.AddToStock:
                _listBusy = true;
                try
                {
                    // In this branch the service call both delivers and adds stock, so there is no
                    // separate Delivered patch here.
                    await _service.DeliverPurchaseAsync(item, offer, dialog.Quantity, dialog.Unit);
                }
                catch (FarmGentConflictException ex)
                {
                    ShowListError(ex.Message);
                }
                catch (ArgumentException ex)
                {
                    ShowListError(ex.Message);
                }
                catch (Exception ex) when (IsCloudError(ex))
                {
                    ShowListError("Not delivered: " + ex.Message);
                }
                finally
                {
                    _listBusy = false;
                    // Unlike the patch path, this reload does not reselect the item by id.
                    await RefreshAsync(true, true, null);
                }
                break;
        }
    }

    private async Task AddItemAsync(string kind, string title, string? quantity)
    {
        if (!ListsWritable)
        {
            return;
        }
        // Only the blank check uses the trimmed title. The raw text is what gets passed to the
        // service.
        if (title.Trim().Length == 0)
        {
            ShowListError("Add a title first.");
            return;
        }
        _listBusy = true;
        ShowListError(null);
        try
        {
            // The input boxes are cleared only after a successful add. A failed add keeps the
            // typed text so it can be retried.
            await _service.AddListItemAsync(kind, title, null, quantity, null);
            if (kind == "todo")
            {
                TxtTodoTitle.Text = "";
            }
            else
            {
                TxtPurchaseTitle.Text = "";
                TxtPurchaseQuantity.Text = "";
            }
        }
        catch (ArgumentException ex)
        {
            ShowListError(ex.Message);
        }
        catch (Exception ex) when (IsCloudError(ex))
        {
            ShowListError("Not added: " + ex.Message);
        }
        finally
        {
            _listBusy = false;
            // This reload swallows its own errors, so a failed refresh can't replace the add's
            // error message or report the add as refused.
            await ReloadAfterListChangeAsync();
        }
    }

    /// <summary>
    /// Reloads the lists after a change; a failed reload is only logged,
    /// never reported as a change the cloud refused.
    /// </summary>
    private async Task ReloadAfterListChangeAsync()
    {
        try
        {
            await RefreshAsync(keepForm: true, reloadCaches: false);
        }
        catch (Exception ex)
        {
            // The change has already been saved by this point, so the failure is only logged and
            // nothing is shown to the user.
            Logger.Warn("FarmGent list reload failed: " + ex.Message);
        }
    }

    private void ShowListError(string? message)
    {
        TxtListError.Text = message ?? "";
        // A null or empty message hides the error line entirely, so no blank space is left under
        // the lists.
        TxtListError.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void BtnAddTodo_Click(object sender, RoutedEventArgs e) =>
        await SafeAsync(() => AddItemAsync("todo", TxtTodoTitle.Text, null));

    private async void TxtTodoTitle_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Marking the key handled stops Enter from reaching any other handler after the add.
        e.Handled = true;
        await SafeAsync(() => AddItemAsync("todo", TxtTodoTitle.Text, null));
    }

    private async void BtnAddPurchase_Click(object sender, RoutedEventArgs e) =>
        await SafeAsync(() => AddItemAsync("purchase", TxtPurchaseTitle.Text, TxtPurchaseQuantity.Text));

    /// <summary>
    /// Each button toggles its list between the open items and the archive.
    /// </summary>
    private void BtnTodoArchive_Click(object sender, RoutedEventArgs e)
    {
        // The toggle only changes which rows are drawn. No data is reloaded.
        _todoArchive = !_todoArchive;
        RenderLists();
    }

    private void BtnPurchaseArchive_Click(object sender, RoutedEventArgs e)
    {
        _purchaseArchive = !_purchaseArchive;
        RenderLists();
    }
}

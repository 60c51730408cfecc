using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;
using Microsoft.Win32;
using Task = System.Threading.Tasks.Task;

namespace Syderio.Modules.FarmGent.Views;

/// <summary>
/// FarmGent on the desktop: the farm diary.
///
/// The desktop shows a whole day at a glance with its pictures and lists, and carries the one
/// writing rule onto the machine: nobody edits somebody else's entry, and nobody edits a
/// settled day.
/// </summary>
public partial class FarmGentView
{
    // -------- the day and its entries --------

    /// <summary>
    /// Open the entry at <paramref name="openId"/> if it is on the day, otherwise the first entry
    /// of the day, otherwise a new entry. Used when the tab opens and after a reload, so the
    /// person keeps working where they were.
    /// </summary>
    private void OpenDefaultEntry(Guid? openId)
    {
        // Look-only receipts are never chosen as the entry to open.
        var entries = SectionEntries().Where(r => !IsLookOnlyReceipt(r)).ToList();
        var chosen = openId is { } id
            ? entries.FirstOrDefault(r => r.Id == id)
            : null;
        // Falls back to the first entry when openId is null or no longer on the day. When the day
        // has no entries at all, a blank form opens.
        chosen ??= entries.FirstOrDefault();

        if (chosen != null) ShowEntry(chosen);
        else ShowNewEntry();
        RenderEntries();
    }
    
    /// <summary>
    /// Before a Save or a Remove, make sure the entry on the screen is still the one on the
    /// history. A copy can arrive while the person is typing, and writing over a newer copy is
    /// how work done on one machine used to vanish. Put the newer copy in front of the person
    /// instead.
    /// </summary>
    private void FollowOpenEntry()
    {
        if (_entry == null) return;
        var current = _day?.Records.FirstOrDefault(r => r.Id == _entry.Id);
        // An entry that was removed, or that now sits on another day, cannot be followed. The
        // default choice for this day is opened instead.
        if (current == null || current.IsRemoved || current.Date != _date)
        {
            // The entry went away underneath this screen - reopen in place.
            OpenDefaultEntry(null);
            return;
        }

        // A different revision means a newer copy came in. It replaces the form, and anything
        // typed but not saved is dropped in favour of it.
        if (current.Revision != _entry.Revision) ShowEntry(current);
    }

    private void ShowEntry(FarmRecord record)
    {
        _entry = record;
        _entryId = record.Id;
        // These are two separate copies. Edits land in _values only, so _savedValues stays the
        // copy the person started from, which the save sends for the conflict check.
        _values = FarmGentJs.Copy(record.Values);
        _savedValues = FarmGentJs.Copy(record.Values);
        _errors = new Dictionary<string, string>(StringComparer.Ordinal);
        _dirty = false;
        BtnReload.Visibility = Visibility.Collapsed;
        BuildForm();
        UpdateEditState();
    }

    private void ShowNewEntry()
    {
        _entry = null;
        // The id is fixed when the blank form opens. Saving a new entry uses it (Id = _entry?.Id
        // ?? _entryId), so that entry keeps one id from its first save.
        _entryId = Guid.NewGuid();
        _values = FarmGentRules.InitialValues(_section);
        // A new entry has no starting copy. The save passes null as the base in that case.
        _savedValues = null;
        _errors = new Dictionary<string, string>(StringComparer.Ordinal);
        _dirty = false;
        BtnReload.Visibility = Visibility.Collapsed;
        BuildForm();
        UpdateEditState();
    }

    
    // -------- can this person change this entry --------

    /// <summary>
    /// Nobody edits somebody else's entry, and nothing happens to a day outside the open window.
    /// </summary>
    private bool CanEditCurrent()
    {
        if (!_online || !_loadedOnce || _day == null) return false;
        return FarmGentDayLabel.CanEditEntry(_date, _today, _farm.IsOwner, _farm.CanCapture, _entry?.AuthorId, _me);
    }

    /// <summary>
    /// Adding a new entry is not somebody else's entry, so only the open day and the membership.
    /// </summary>
    private bool CanAddEntry()
    {
        if (!_online || !_loadedOnce || _day == null) return false;
        return FarmGentDayLabel.CanEditEntry(_date, _today, _farm.IsOwner, _farm.CanCapture, null, _me);
    }

    private void UpdateEditState()
    {
        var edit = CanEditCurrent();
        SetFormReadOnly(!edit);

        string note = "";
        if (!edit)
        {
            // The order matters. Being offline or without capture rights explains the lock before
            // ownership does, and "someone else" is claimed only on a day that is still open.
            // Every other case is a closed day.
            if (!_online || _day == null) note = "Not connected, look only";
            else if (!_farm.CanCapture) note = "This login can look at the farm diary but not add entries.";
            else if (_entry != null && _entry.AuthorId != _me && FarmGentDayLabel.IsEditableDay(_date, _today))
                note = "Entered by someone else, look only";
            else note = "Closed day, look only";
        }
        TxtReadOnly.Text = note;
        TxtReadOnly.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        BtnSave.IsEnabled = edit && !_busy;
        BtnSave.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        BtnRemove.Visibility = edit && _entry != null ? Visibility.Visible : Visibility.Collapsed;
        // Remove is shown only when the entry can be edited, so here it only needs greying out
        // during a save.
        BtnRemove.IsEnabled = !_busy;
        BtnNewEntry.IsEnabled = CanAddEntry() && !_busy;
    }

    
    // -------- save, remove, reload --------

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
        => await SafeAsync(() => SaveAsync(reloadAfter: true));

    /// <summary>
    /// Save the entry on screen. The form is shown locked while this runs, so what is being
    /// saved is the same as what is on screen - nobody types during the save.
    /// </summary>
    private async Task<bool> SaveAsync(bool reloadAfter)
    {
        if (_busy || !CanEditCurrent()) return false;
        // The checks rewrite _values in place (comma decimals, times), even when they also return
        // errors.
        var checkErrors = DesktopChecks(_section, _values);
        if (checkErrors.Count > 0)
        {
            _errors = checkErrors;
            RenderErrors();
            SetStatus("Check the fields marked in red.", warn: true);
            return false;
        }

        _busy = true;
        UpdateEditState();
        SetStatus("Saving...");
        try
        {
            var draft = new FarmRecord
            {
                Id = _entry?.Id ?? _entryId,
                FarmId = _farm.FarmId,
                TenantId = _farm.TenantId,
                AuthorId = _entry?.AuthorId ?? _me,
                Entity = _section,
                Date = _date,
                Revision = _entry?.Revision ?? 0,
                Source = _entry?.Source ?? "app",
                SourceId = _entry?.SourceId,
                UpdatedAt = _entry?.UpdatedAt,
                Values = FarmGentJs.Copy(_values),
            };
            // The copy the person started from is checked against the cloud, so a change made
            // elsewhere between now and the save is not quietly overwritten.
            var result = await _service.CommitEntryAsync(draft, _entry == null ? null : _savedValues, _myName);
            switch (result.Status)
            {
                case FarmCommitStatus.Saved:
                    _dirty = false;
                    var saved = result.Record!;
                    // _busy is cleared before the refresh. The finally block clears it again and
                    // recomputes the buttons whatever happens.
                    if (reloadAfter) { ShowEntry(saved); _busy = false; await RefreshAsync(keepForm: true, reloadCaches: true, openId: saved.Id); }
                    SetStatus("Saved");
                    return true;
                // A commit can end in a removal instead of a save. The screen then moves to a
                // blank entry, as after Remove.
                case FarmCommitStatus.Removed:
                    _dirty = false;
                    if (reloadAfter)
                    {
                        _busy = false;
                        await RefreshAsync(keepForm: true, reloadCaches: true);
                        ShowNewEntry();
                        RenderEntries();
                    }
                    SetStatus("Entry removed");
                    return true;
                case FarmCommitStatus.Unchanged:
                    _dirty = false;
                    SetStatus("No changes to save");
                    return true;
                case FarmCommitStatus.Nothing:
                    _dirty = false;
                    SetStatus("Nothing to save yet");
                    return true;
                default:
                    // The result may carry no errors. In that case it is shown as an empty error
                    // set.
                    _errors = new Dictionary<string, string>(result.Errors ?? new(), StringComparer.Ordinal);
                    RenderErrors();
                    SetStatus("Fill in the rest to save", warn: true);
                    return false;
            }
        }
        catch (FarmGentConflictException conflict)
        {
            SetStatus(conflict.Message, warn: true);
            // On a conflict nothing is overwritten. The Reload button is offered so the newer copy
            // can be brought in.
            BtnReload.Visibility = Visibility.Visible;
            return false;
        }
        catch (Exception ex) when (IsCloudError(ex))
        {
            Logger.Warn($"FarmGent save failed: {ex.Message}");
            SetStatus($"Not saved: {ex.Message}", warn: true);
            return false;
        }
        finally
        {
            _busy = false;
            UpdateEditState();
        }
    }

    private async void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_entry == null || !CanEditCurrent() || _busy) return;
        // The entry is captured before the dialog. The check after the dialog and the removal both
        // use this reference, not whatever _entry is by then.
        var entry = _entry;

        if (MessageBox.Show(Window.GetWindow(this),
                "Remove this entry from the day? It is kept in the history, but the day and the Q report stop showing it.",
                "FarmGent", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;

        // The dialog stays open while the person deliberates, and a sync can copy a newer copy
        // of the entry in - so the entry may have changed under the question. Removing aimed at
        // the copy the question was asked about: refuse.
        if (!ReferenceEquals(_entry, entry) || _busy || !CanEditCurrent())
        {
            SetStatus("The entry changed while the question was open. Nothing was removed.", warn: true);
            return;
        }

        await SafeAsync(async () =>
        {
            _busy = true;
            UpdateEditState();
            try
            {
                // The removal goes to the copy the question was asked about.
                await _service.RemoveRecordAsync(entry, _myName);
                _dirty = false;
                _busy = false;
                await RefreshAsync(keepForm: true, reloadCaches: true);
                ShowNewEntry();
                RenderEntries();
                SetStatus("Entry removed");
            }
            catch (FarmGentConflictException conflict)
            {
                SetStatus(conflict.Message, warn: true);
                BtnReload.Visibility = Visibility.Visible;
            }
            catch (Exception ex) when (IsCloudError(ex))
            {
                SetStatus($"Not removed: {ex.Message}", warn: true);
            }
            finally
            {
                _busy = false;
                UpdateEditState();
            }
        });
    }

    private async void BtnReload_Click(object sender, RoutedEventArgs e)
    {
        var keep = _entry?.Id;
        // A reload throws away unsaved changes without asking.
        _dirty = false;
        // It stays null if SafeAsync did not reach the assignment, and then no status is set here.
        bool? reached = null;
        await SafeAsync(async () => { reached = await RefreshAsync(keepForm: true, reloadCaches: true, openId: keep); });
        if (reached == true) SetStatus("Reloaded from the cloud");
        else if (reached == false) SetStatus("Could not reach the cloud", warn: true);
    }

    /// <summary>
    /// Before wiping the form, ask if there are unsaved changes to this entry: Yes saves then
    /// carries on, No carries on discarding, Cancel stays. When nothing is dirty, or the entry
    /// cannot be changed, the answer is yes without asking.
    /// </summary>
    private async Task<bool> ConfirmLeaveAsync()
    {
        if (!_dirty) return true;
        // Changes that could never be saved are dropped instead of asked about.
        if (!CanEditCurrent()) { _dirty = false; return true; }

        var answer = MessageBox.Show(Window.GetWindow(this),
            "This entry has changes that are not saved yet. Save them now?",
            "FarmGent", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.No) { _dirty = false; return true; }

        // Save, then carry on. The save runs with the form locked, so nothing types past it.
        if (!await SaveAsync(reloadAfter: false)) return false;
        await RefreshAsync(keepForm: true, reloadCaches: true);
        return true;
    }

    private void SetStatus(string text, bool warn = false)
    {
        TxtStatus.Text = text;
        TxtStatus.Foreground = warn
            ? new SolidColorBrush(Color.FromRgb(251, 191, 36))
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    
    // -------- desktop checks --------

    /// <summary>
    /// The checks run before saving: number fields typed with a decimal comma get a point, and
    /// watering times are put in 24-hour form. A time that cannot be read is refused.
    /// </summary>
    public static Dictionary<string, string> DesktopChecks(string section, JsonObject values)
    {
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);

        // Put the numbers straight first, so a person who typed a comma does not have to save
        // again to have the same entry as anyone else.
        foreach (var key in NumberKeys(section))
        {
            var typed = FarmGentJs.Text(values, key);
            // Only text that matches the comma-decimal pattern is touched, e.g. "12,5" becomes
            // "12.5". Any other text is left as typed.
            if (CommaDecimal.IsMatch(typed)) values[key] = typed.Trim().Replace(',', '.');
        }

        // Put each watering time in 24-hour form.
        if (section == "watering")
        {
            var runs = FarmGentJs.ArrayOf(values, "runs");
            if (runs != null)
                for (int i = 0; i < runs.Count; i++)
                {
                    if (runs[i] is not JsonObject obj) continue;
                    foreach (var key in new[] { "start", "end" })
                    {
                        var typed = FarmGentJs.Text(obj, key).Trim();
                        // An empty time is allowed and left empty.
                        if (typed.Length == 0) continue;
                        var match = Time24.Match(typed);
                        // Errors are keyed by run index and field, e.g. "run-2-end". They follow
                        // the position in the list, not a run id.
                        if (!match.Success) { errors[$"run-{i}-{key}"] = "Use a 24-hour time such as 06:30"; continue; }
                        // The hour is rewritten with two digits and the minutes are kept as
                        // matched, so "6:30" becomes "06:30".
                        obj[key] = $"{int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture):00}:{match.Groups[2].Value}";
                    }
                }
        }

        return errors;
    }

    /// <summary>The fields whose text the desktop puts straight, one section at a time.</summary>
    private static IEnumerable<string> NumberKeys(string section) => section switch
    {
        "weather" => new[] { "minTemp", "maxTemp", "rainfall07" },
        "work" => new[] { "hours" },
        "weights" => new[] { "weight" },
        "stock" => new[] { "usage", "closing" },
        _ => Array.Empty<string>(),
    };

    
    // -------- a day at a glance --------

    private void RenderDaySummary() => BuildDaySummary(IsPastDay);

    private void BuildDaySummary(bool picturesFirst)
    {
        // Each build takes a new version number. Loads started by an earlier build compare against
        // it and drop their results once a newer build has begun.
        var version = ++_summaryVersion;
        // The poll timer belongs to the previous build. Only a cloud load for this build starts it
        // again.
        _cloudTimer.Stop();
        DayHost.Children.Clear();
        if (_day == null)
        {
            DayHost.Children.Add(Muted(_online ? "Loading..." : "Nothing could be loaded for this day."));
            return;
        }

        bool any = false;
        foreach (var (entity, records) in _day.LiveByEntity)
        {
            any = true;
            DayHost.Children.Add(Heading(FarmGentSummary.LabelFor(entity)));
            foreach (var record in records)
            {
                var box = new StackPanel();
                foreach (var line in FarmGentSummary.SummariseRecord(entity, record.Values))
                    box.Children.Add(new TextBlock { Text = line, Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap });
                box.Children.Add(new TextBlock
                {
                    Text = $"{Who(record)}, {FormatTime(record.UpdatedAt)}", Foreground = Muted(),
                    FontSize = 10, Margin = new Thickness(0, 2, 0, 0),
                });
                var card = new Border
                {
                    Child = box,
                    Background = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 0, 0, 4),
                };
                // Only sections that have their own screen open on click, and stock receipts are
                // left out. The click switches the section tab before opening the entry.
                if (FarmGentRules.Screens.Any(s => s.Id == entity))
                {
                    // A stock receipt is shown but not opened from here.
                    if (entity != "stock" || !FarmGentStock.IsStockReceipt(record.Values))
                    {
                        card.Cursor = Cursors.Hand;
                        card.ToolTip = "Open this entry";
                        var target = record;
                        card.MouseLeftButtonUp += async (_, _) => await SafeAsync(() => JumpToAsync(target));
                    }
                }
                DayHost.Children.Add(card);
            }
        }

        bool cloud = !_showQFolder;
        var cache = _photoCache;
        // The tiles are kept only while the date, the tile size and the source (cloud or Q folder)
        // all stay the same. Changing any of these starts an empty panel, and the cloud state goes
        // with it.
        if (cache == null || cache.Date != _date || cache.Large != picturesFirst || cache.Cloud != cloud)
        {
            _cloudState = null;
            var heading = Heading("Photos");
            heading.Visibility = Visibility.Collapsed;
            _photoCache = cache = new PhotoCache
            {
                Date = _date,
                Large = picturesFirst,
                Cloud = cloud,
                Panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) },
                Heading = heading,
            };
        }
        (cache.Heading.Parent as Panel)?.Children.Remove(cache.Heading);
        if (cache.Panel.Parent is Panel photosOldParent) photosOldParent.Children.Remove(cache.Panel);

        // The stored tiles go in first, so a second look at the same day does not show an
        // empty box while the pictures are read again.
        var photos = new StackPanel();
        var group = cache.Panel;
        var photosHeading = cache.Heading;
        // The heading shows at once when kept tiles are already there. Otherwise it waits for a
        // photo or a loaded picture.
        photosHeading.Visibility = group.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        photos.Children.Add(photosHeading);
        photos.Children.Add(group);
        foreach (var photo in _day.Photos)
        {
            photosHeading.Visibility = Visibility.Visible;
            var photoLabel = string.Join(": ", new[] { photo.Category, photo.Caption ?? "" }.Where(s => s.Length > 0));
            photos.Children.Add(new TextBlock
            {
                Text = $"{photoLabel} ({FormatTime(photo.CapturedAt)}, {(photo.Status == "filed" ? "filed on Q" : "waiting to be filed")})",
                Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2),
            });
        }

        // On a past day the pictures lead the summary.
        if (picturesFirst) DayHost.Children.Insert(0, photos);
        else DayHost.Children.Add(photos);

        TextBlock? emptyNote = null;
        // The lambda reads emptyNote when it is called, not now, so the loaders see the note that
        // is assigned further down. Until then they see null.
        if (cloud) _ = LoadCloudPicturesAsync(version, cache, () => emptyNote);
        else _ = ShowPhotosAsync(cache, version, () => emptyNote);

        var lists = ListActivity(_day, _date);
        if (lists.Count > 0)
        {
            any = true;
            DayHost.Children.Add(Heading("Lists"));
            foreach (var line in lists)
                DayHost.Children.Add(new TextBlock
                {
                    Text = line, Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 2),
                });
        }

        // The note is shown only when there are no entries, no list activity and no photo records.
        if (!any && _day.Photos.Count == 0)
        {
            emptyNote = Muted("Nothing recorded for this day yet.");
            // The stored pictures that are already there are the account of the day; do not put
            // "nothing" over them while they are (failing to be) read.
            if (group.Children.Count > 0) emptyNote.Visibility = Visibility.Collapsed;
            // With pictures first, the note goes straight after the photos block, not above it.
            DayHost.Children.Insert(picturesFirst ? 1 : 0, emptyNote);
        }
    }

    /// <summary>
    /// The list items that were touched on this day.
    /// </summary>
    private static List<string> ListActivity(FarmDay day, DateOnly date)
    {
        var stamp = FarmGentDayLabel.Format(date);
        // Times are compared by their formatted calendar day as FarmGentDayLabel gives it, not by
        // the machine's local date.
        bool On(DateTimeOffset? at) => at.HasValue && FarmGentDayLabel.SastDate(at) == stamp;

        var lines = new List<string>();
        foreach (var item in day.ListItems)
        {
            // One item can give several lines on the same day, e.g. added and done.
            if (On(item.CreatedAt)) lines.Add((item.Kind == "todo" ? "New to do" : "New purchase") + ": " + item.Title);
            if (On(item.DoneAt)) lines.Add("Done: " + item.Title);
            if (On(item.PurchasedAt)) lines.Add("Bought: " + item.Title + (item.Quantity.Length > 0 ? " (" + item.Quantity + ")" : ""));
            if (On(item.DeliveredAt)) lines.Add("Delivered: " + item.Title);
        }
        return lines;
    }

    /// <summary>A picture's tile size.</summary>
    private static (double W, double H, int Edge) TileSize(bool large)
        => large ? (220, 165, 300) : (104, 80, 208);

    private static Border NewTile(bool large, string toolTip, UIElement child)
    {
        var (w, h, _) = TileSize(large);
        return new Border
        {
            Child = child,
            Width = w, Height = h,
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
            Cursor = Cursors.Hand,
            ToolTip = toolTip,
            ClipToBounds = true,
        };
    }

    private static TextBlock TileText(string text)
        => new() { Text = text, Foreground = Muted(), FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };

    /// <summary>
    /// Open the picture viewer at the chosen picture, with the day's other pictures beside it.
    /// </summary>
    private void OpenViewer(IReadOnlyList<FarmPictureItem> items, int index, DateOnly date)
    {
        // An empty list would give the viewer no picture to start at.
        if (items.Count == 0) return;
        try
        {
            new FarmGentPictureViewer(Window.GetWindow(this), date.ToDateTime(TimeOnly.MinValue).ToString("dddd d MMMM yyyy", EnGb), items, index).ShowDialog();
        }
        catch (Exception ex)
        {
            Logger.Warn($"FarmGent could not open the picture viewer: {ex.Message}");
        }
    }

    /// <summary>
    /// The day's pictures from the cloud. While some are still on their way, the timer looks
    /// again until the deadline passes.
    /// </summary>
    private async Task LoadCloudPicturesAsync(int version, PhotoCache cache, Func<TextBlock?> emptyNote)
    {
        // The state is made once per photo cache, so its deadline is fixed by the first load.
        // Later rebuilds of the same day take over the version and note but never extend the
        // polling window.
        var state = cache.CloudState ??= new CloudPicturesState
        {
            Version = version, Date = cache.Date, Panel = cache.Panel, Heading = cache.Heading,
            EmptyNote = emptyNote, Large = cache.Large, Deadline = DateTime.UtcNow + CloudPollFor,
        };
        state.Version = version;
        state.EmptyNote = emptyNote;
        // The tiles built on this page already die when the page changes (this panel is this
        // page's own), so the note only has to go while the same page brings its tiles back.
        if (state.Tiles.Count > 0)
        {
            var leftover = emptyNote();
            if (leftover != null) leftover.Visibility = Visibility.Collapsed;
        }
        try
        {
            await SyncCloudAsync(state);
            // A newer summary took over during the sync. This load must not set the shared state
            // or start the timer.
            if (state.Version != _summaryVersion) return;
            _cloudState = state;

            // Polling goes on only while some picture is still pending and the deadline from the
            // first load has not passed.
            if (HasPendingPictures(state) && DateTime.UtcNow <= state.Deadline) _cloudTimer.Start();
        }
        catch (Exception ex)
        {
            Logger.Warn($"FarmGent could not show the cloud pictures: {ex.Message}");
        }
    }

    private bool HasPendingPictures(CloudPicturesState state)
        => state.Pictures.Any(p => !_cloudBytes.ContainsKey(p.Id) && !p.IsFailed);
}

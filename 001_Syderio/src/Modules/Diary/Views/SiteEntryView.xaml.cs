/*
 * Shows one diary entry for a target and date as a WPF control, with a metadata line, free-text
 * body, section rows, photos and audio. LoadAsync collapses every card, fetches the entry through
 * DiaryReadService, fills the cards it has content for, then loads photos and audio concurrently.
 * When there is no entry, only meetings filed against the target are shown, because meetings need
 * no entry id. Section rows merge desktop values stored under a plain key with phone values stored
 * under a "section_" key. Known sections come first in a fixed order, then any leftover keys with
 * prettified labels. After a load, TryFindSectionElement lets callers locate a rendered card or
 * row by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

public partial class SiteEntryView : UserControl
{
    private readonly DiaryReadService _read;
    private readonly StorageHelper _storage;
    /// <summary>
    /// Built once in the constructor and hosted in PhotoStripHost; each load passes a new photo
    /// list to this same instance.
    /// </summary>
    private readonly PhotoStrip _photoStrip;

    // Order in which we render section keys when present, with friendly
    // labels. Anything not in this list still renders, using a prettified key.
    private static readonly (string key, string label)[] KnownSections =
    new[]
    {
        ("weather",             "Weather"),
        ("site",                "Site (workability + access)"),
        ("milestones",          "Milestones"),
        ("activities",          "Activities"),
        ("work_completed",      "Work completed"),
        ("delays",              "Delays"),
        ("standing_plant",      "Standing plant"),
        ("inspections",         "Inspections"),
        ("tests",               "Tests"),
        ("materials_delivered", "Materials delivered"),
        ("health_safety",       "Health & Safety"),
        ("environmental",       "Environmental"),
        ("visitors",            "Visitors"),
        ("rfis",                "RFIs"),
    };

    public SiteEntryView(DiaryReadService read, StorageHelper storage)
    {
        InitializeComponent();
        _read = read;
        _storage = storage;
        _photoStrip = new PhotoStrip(_storage);
        PhotoStripHost.Content = _photoStrip;
    }

    /// <summary>
    /// Load entry data for a target on a date.
    /// Photos and audio are resolved via:
    ///   photo/audio → entry.id (if there's an entry)
    ///   audio → target_id directly                     [meetings — no entry]
    /// </summary>
    public async System.Threading.Tasks.Task LoadAsync(Guid targetId, DateTime date, DiaryTarget target)
    {
        // Everything is reset before the first await, so a previous target's cards don't stay
        // visible while loading, when there is no entry, or after a failure.
        TxtStatus.Text = "Loading entry…";
        BodyCard.Visibility      = Visibility.Collapsed;
        MetaBox.Visibility       = Visibility.Collapsed;
        PhotosCard.Visibility    = Visibility.Collapsed;
        AudioCard.Visibility     = Visibility.Collapsed;
        SectionsList.ItemsSource = null;

        try
        {
            // A null result means there is no entry for this target and date.
            var entry = await _read.GetMyEntryAsync(targetId, date);
            if (entry is null)
            {
                TxtStatus.Text = "No diary entry for this date yet. Click 'New / Edit entry' to start one.";
                // Still render any meetings — they don't need an entry.
                await LoadMeetingsOnlyAsync(targetId);
                // Returning here leaves the metadata, body, sections and photos collapsed, since
                // they all depend on an entry.
                return;
            }

            var metaSb = new StringBuilder();
            metaSb.Append($"id {entry.Id}");
            // Each timestamp is appended only when present, converted to local time and shown in
            // the short "g" date-time pattern.
            if (entry.CreatedAt is DateTime c) metaSb.Append($"  ·  created {c.ToLocalTime():g}");
            if (entry.UpdatedAt is DateTime u) metaSb.Append($"  ·  updated {u.ToLocalTime():g}");
            TxtMeta.Text = metaSb.ToString();
            MetaBox.Visibility = Visibility.Visible;

            TxtStatus.Text = "Diary entry";

            if (!string.IsNullOrWhiteSpace(entry.Body))
            {
                TxtBody.Text       = entry.Body;
                BodyCard.Visibility = Visibility.Visible;
            }

            var rows = BuildSectionRows(entry);
            SectionsList.ItemsSource = rows;

            // Photos and audio load side by side; if either fails, WhenAll rethrows into the catch
            // below, which sets the status text but keeps the cards already filled above.
            await Task.WhenAll(LoadPhotosAsync(entry.Id, target),
                               LoadAudioAsync(entry.Id, targetId));
        }
        catch (Exception ex)
        {
            // This also catches failures from LoadMeetingsOnlyAsync.
            Logger.Warn("SiteEntryView.LoadAsync failed: " + ex.Message);
            TxtStatus.Text = "Could not load entry: " + ex.Message;
        }
    }

    private async Task LoadPhotosAsync(Guid entryId, DiaryTarget target)
    {
        var photos = await _read.ListPhotosForEntryAsync(entryId);
        // An empty list collapses the card, so no "PHOTOS · 0" header appears.
        if (photos.Count == 0)
        {
            PhotosCard.Visibility = Visibility.Collapsed;
            return;
        }
        PhotosCard.Visibility      = Visibility.Visible;
        TxtPhotosHeader.Text       = $"PHOTOS · {photos.Count}";
        await _photoStrip.LoadAsync(photos, target);
    }

    private async Task LoadAudioAsync(Guid entryId, Guid targetId)
    {
        // Both queries start before either is awaited, so they overlap; reading Result afterwards
        // does not block because WhenAll has finished both.
        var voiceTask   = _read.ListAudioForEntryAsync(entryId);
        var meetingTask = _read.ListMeetingsForTargetAsync(targetId);
        await Task.WhenAll(voiceTask, meetingTask);

        RenderAudio(voiceTask.Result, meetingTask.Result);
    }

    /// <summary>Used when there's no entry — meetings may still exist on
    /// their own (target_id filter). Render those.</summary>
    private async Task LoadMeetingsOnlyAsync(Guid targetId)
    {
        var meetings = await _read.ListMeetingsForTargetAsync(targetId);
        // Passing an empty voice list means the header can only read "MEETINGS · n", or the card
        // collapses when there are no meetings.
        RenderAudio(new List<DiaryAudioNote>(), meetings);
    }

    private void RenderAudio(IReadOnlyList<DiaryAudioNote> voiceNotes,
                             IReadOnlyList<DiaryAudioNote> meetings)
    {
        // Voice notes are listed before meetings in a single list.
        var rows = new List<AudioRow>(voiceNotes.Count + meetings.Count);
        foreach (var v in voiceNotes) rows.Add(new AudioRow(v));
        foreach (var m in meetings)   rows.Add(new AudioRow(m));

        if (rows.Count == 0)
        {
            AudioCard.Visibility = Visibility.Collapsed;
            return;
        }

        AudioCard.Visibility = Visibility.Visible;
        int voiceCount   = voiceNotes.Count;
        int meetingCount = meetings.Count;
        // With 2 voice notes and no meetings the header is "VOICE NOTES · 2"; with 2 and 1 it is
        // "VOICE NOTES + MEETINGS · 2 + 1".
        TxtAudioHeader.Text =
            meetingCount == 0 ? $"VOICE NOTES · {voiceCount}" :
            voiceCount   == 0 ? $"MEETINGS · {meetingCount}" :
                                $"VOICE NOTES + MEETINGS · {voiceCount} + {meetingCount}";
        AudioList.ItemsSource = rows;
    }

    private void PlayAudio_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must carry the DiaryAudioNote; clicks from anything else are ignored.
        if (sender is not Button b || b.Tag is not DiaryAudioNote note) return;
        var dlg = new AudioPlayerDialog(_storage, note)
        {
            Owner = Window.GetWindow(this)
        };
        // The dialog is modal and owned by the host window, so it stays on top of it until closed.
        dlg.ShowDialog();
    }

    /// <summary>Finds the element for a section key: the body, photos and
    /// audio cards when visible, otherwise the matching row in SectionsList
    /// (only sections with content are rendered there).</summary>
    public FrameworkElement? TryFindSectionElement(string key)
    {
        // "body", "photos" and "audio" are reserved keys for the fixed cards and return null while
        // their card is collapsed.
        if (key == "body")
        {
            return BodyCard.Visibility == Visibility.Visible ? (FrameworkElement)BodyCard : null;
        }
        if (key == "photos")
        {
            return PhotosCard.Visibility == Visibility.Visible ? (FrameworkElement)PhotosCard : null;
        }
        if (key == "audio")
        {
            return AudioCard.Visibility == Visibility.Visible ? (FrameworkElement)AudioCard : null;
        }
        if (SectionsList.ItemsSource is IEnumerable<SectionRow> rows)
        {
            var row = rows.FirstOrDefault(r => r.Key == key);
            if (row is not null)
            {
                // WPF returns no container for an item whose row hasn't been generated yet, so
                // this can be null even for a present key.
                return SectionsList.ItemContainerGenerator.ContainerFromItem(row) as FrameworkElement;
            }
        }
        return null;
    }

    /// <summary>Walk all known sections + any other keys present in the dict.
    /// For each "section_x" key, combine with desktop's standard "x" key
    /// (text) so phone-entered data and desktop-entered data appear together.</summary>
    private static List<SectionRow> BuildSectionRows(DiaryEntry entry)
    {
        var rows = new List<SectionRow>();
        var seenKeys = new HashSet<string>();

        // Example: Fields {"delays": "Rain", "section_delays": "Crane down"} produces one "Delays"
        // row with content "Rain", a blank line, "— phone data —", then "Crane down".
        foreach (var (key, label) in KnownSections)
        {
            var sectionKey = "section_" + key;

            // Phone-written data is usually JSON.
            // Desktop-written data is usually a free-text string under the
            // plain key. We unwrap each to its content, then join with a phone-data
            // marker if both are present so both sides show up.
            var phoneRaw = ExtractString(entry.Fields, sectionKey);
            // The phone key is marked as seen even when it is absent, so the loop below never
            // renders it as a separate row.
            seenKeys.Add(sectionKey);

            string desktopRaw = "";
            if (entry.Fields.TryGetValue(key, out var dValue))
            {
                desktopRaw = StringifyFieldValue(dValue);
                seenKeys.Add(key);
            }

            var combined = JoinSources(desktopRaw, phoneRaw);
            // A section is skipped when both sources are empty or whitespace.
            if (string.IsNullOrWhiteSpace(combined)) continue;

            rows.Add(new SectionRow(key, label, combined));
        }

        // Keys outside KnownSections are appended after the known ones, in the dictionary's
        // enumeration order, labelled with PrettyKey.
        foreach (var kv in entry.Fields)
        {
            if (seenKeys.Contains(kv.Key)) continue;
            var text = StringifyFieldValue(kv.Value);
            if (string.IsNullOrWhiteSpace(text)) continue;
            rows.Add(new SectionRow(kv.Key, PrettyKey(kv.Key), text));
        }

        return rows;
    }

    /// <summary>Pull a string out of a fields dict entry that might be
    /// either a string (desktop free text) or a property bag (phone JSON
    /// from <c>section_*</c>). Empty string when missing.</summary>
    private static string ExtractString(Dictionary<string, object?> fields, string key)
    {
        // A JSON string is unwrapped; any other JSON kind comes back as its compact raw text,
        // unlike StringifyFieldValue, which indents objects and arrays.
        if (!fields.TryGetValue(key, out var v) || v is null) return "";
        return v switch
        {
            string s                      => s,
            JsonElement je                => je.ValueKind == JsonValueKind.String ? je.GetString() ?? "" : je.ToString(),
            _                             => v.ToString() ?? "",
        };
    }

    private static string StringifyFieldValue(object? v)
    {
        if (v is null) return "";
        if (v is string s) return s;
        if (v is JsonElement je) return StringifyJson(je);
        return v.ToString() ?? "";
    }

    /// <summary>
    /// A JSON null becomes an empty string, so that field produces no row.
    /// </summary>
    private static string StringifyJson(JsonElement je) => je.ValueKind switch
    {
        JsonValueKind.String                  => je.GetString() ?? "",
        JsonValueKind.Number                  => je.GetRawText(),
        JsonValueKind.True or JsonValueKind.False => je.GetRawText(),
        JsonValueKind.Null                    => "",
        JsonValueKind.Object                  => JsonSerializer.Serialize(je, new JsonSerializerOptions { WriteIndented = true }),
        JsonValueKind.Array                   => JsonSerializer.Serialize(je, new JsonSerializerOptions { WriteIndented = true }),
        _                                     => je.GetRawText(),
    };

    private static string JoinSources(string desktop, string phone)
    {
        // A side that is only whitespace is dropped, so the phone marker appears only when both
        // sides have text.
        if (string.IsNullOrWhiteSpace(desktop)) return phone;
        if (string.IsNullOrWhiteSpace(phone))   return desktop;
        return desktop + "\n\n— phone data —\n" + phone;
    }

    private static string PrettyKey(string key)
    {
        // Example: "site_access_notes" becomes "Site Access Notes"; a key made only of underscores
        // has no parts and is returned unchanged.
        var parts = key.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return key;
        // RemoveEmptyEntries guarantees every part has at least one character, so p[0] and p[1..]
        // are always valid.
        return string.Join(' ', parts.Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }

    /// <summary>
    /// Wraps a DiaryAudioNote with display strings for the audio list; the note itself is what the
    /// play button's Tag carries.
    /// </summary>
    public sealed class AudioRow
    {
        public DiaryAudioNote Note { get; }
        public AudioRow(DiaryAudioNote note) { Note = note; }

        /// <summary>
        /// Only Kind "meeting" is treated as a meeting; every other kind is shown as a voice note.
        /// </summary>
        public string KindGlyph => Note.Kind == "meeting" ? "🎙" : "🔊";
        public string Title
        {
            get
            {
                var label = Note.Kind == "meeting" ? "Meeting" : "Voice note";
                // Without a subject the title is just "Meeting" or "Voice note".
                return string.IsNullOrWhiteSpace(Note.Subject) ? label : $"{label} · {Note.Subject}";
            }
        }

        public string SubText
        {
            get
            {
                var bits = new List<string>();
                bits.Add(Note.RecordedAt.ToLocalTime().ToString("d MMM yyyy HH:mm"));
                if (Note.DurationSeconds is double d)
                {
                    // The duration is rounded to whole seconds, so 12.6 becomes "13s".
                    bits.Add($"{(int)Math.Round(d)}s");
                }
                if (Note.SizeBytes is long sz && sz > 0)
                {
                    // Integer division truncates, so 1500 bytes shows "1 KB" and 500 bytes shows
                    // "0 KB"; sizes of zero or less are left out.
                    bits.Add($"{sz / 1024} KB");
                }
                return string.Join("  ·  ", bits);
            }
        }
    }

    /// <summary>
    /// Key is the value TryFindSectionElement matches against: the plain section key for known
    /// sections, or the raw field key for leftover ones.
    /// </summary>
    public sealed record SectionRow(string Key, string Label, string Content);
}

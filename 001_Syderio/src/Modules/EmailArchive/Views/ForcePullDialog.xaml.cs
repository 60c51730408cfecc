/*
 * Lists the linked project folder mappings as a tick list, counts each ticked mapping's emails on
 * the server, and then re-archives them with the archiver's date cutoff turned off. Both button
 * handlers share one _busy flag and disable buttons while a background task creates an archiver,
 * checks that Outlook is running, connects, and works through the ticked mappings. Row counts and
 * progress text are sent back to the UI thread through Dispatcher. Failures become a status
 * message plus a log warning, and the flag and buttons are restored in finally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.EmailArchive.Views;

/// <summary>
/// Force pull: re-downloads EVERYTHING from the server for the already-linked
/// projects on this PC — ignoring each saved folder's date cutoff. Emails that are
/// already saved are reported as skipped. Connects to Outlook itself (needs Outlook running).
/// </summary>
public partial class ForcePullDialog : Window
{
    /// <summary>
    /// One list entry per linked mapping. Selected and CountText raise PropertyChanged so bound
    /// controls refresh when code sets them.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public string ProjectName { get; init; } = "";
        public FolderMapping Mapping { get; init; } = null!;
        public string OutlookPath => Mapping?.OutlookPath ?? "";

        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set { _selected = value; On(); }
        }

        private string _countText = "";
        public string CountText
        {
            get => _countText;
            set { _countText = value; On(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name, so each setter raises a
        /// change for itself without a string literal.
        /// </summary>
        private void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Bound as the list's ItemsSource; rows are only added in the constructor.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();
    private readonly SyderioDatabase _db;
    /// <summary>
    /// Async void handlers return to the UI loop at each await, so without this flag a second click
    /// could start a parallel Outlook session.
    /// </summary>
    private bool _busy;

    public ForcePullDialog(SyderioDatabase db, IEnumerable<(string ProjectName, FolderMapping Mapping)> linked)
    {
        InitializeComponent();
        _db = db;

        // Names are ordered ignoring case, so "alpha" and "Beta" list as alpha, Beta rather than
        // in ordinal order, where uppercase sorts first.
        foreach (var (name, map) in linked.OrderBy(x => x.ProjectName, StringComparer.OrdinalIgnoreCase))
            _rows.Add(new Row { ProjectName = name, Mapping = map });
        LstProjects.ItemsSource = _rows;

        if (_rows.Count == 0)
            TxtStatus.Text = "No linked projects on this PC to pull.";
    }

    /// <summary>
    /// Takes a snapshot on the UI thread, so the background work reads a fixed list rather than the
    /// bound collection.
    /// </summary>
    private List<Row> Selected() => _rows.Where(r => r.Selected).ToList();

    /// <summary>Counts server emails per selected project (read-only) and shows a rough time.</summary>
    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var sel = Selected();
        if (sel.Count == 0) { TxtStatus.Text = "Tick at least one project first."; return; }

        _busy = true; BtnCheck.IsEnabled = false; BtnStart.IsEnabled = false;
        TxtStatus.Text = "Counting emails on the server…";
        try
        {
            int total = await Task.Run(() =>
            {
                int sum = 0;
                using var archiver = new OutlookArchiver(_db);
                // The running check comes before Connect so a closed Outlook yields this exact
                // text, which the catch block matches to show a friendlier hint.
                if (!OutlookArchiver.IsOutlookRunning())
                    throw new InvalidOperationException("Outlook isn't open.");
                archiver.Connect(attachRetries: 3);
                foreach (var row in sel)
                {
                    int n = archiver.CountFolderItems(row.Mapping.OutlookPath);
                    sum += n;
                    // Row raises PropertyChanged for bound controls, so the count is assigned on
                    // the UI thread; Invoke waits until it is applied.
                    Dispatcher.Invoke(() => row.CountText = $"{n:N0} emails");
                }
                return sum;
            });

            // rough: between 5 and 1 emails/sec → minutes
            double low = total / 5.0 / 60.0, high = total / 1.0 / 60.0;
            // For example, 600 emails give low = 600 / 5 / 60 = 2 and high = 600 / 60 = 10, shown
            // as "about 2–10 minutes".
            TxtStatus.Text = $"≈ {total:N0} emails across {sel.Count} project(s). " +
                $"Rough download time: about {Math.Ceiling(low)}–{Math.Ceiling(high)} minutes (longer with big attachments). " +
                $"Press ② to start.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = ex.Message.Contains("Outlook isn't open")
                ? "Outlook isn't open — open Outlook, then check again."
                : "Couldn't count emails: " + ex.Message;
            Logger.Warn("[ForcePull] count failed: " + ex.Message);
        }
        finally
        {
            // Close stays enabled during counting, but Close_Click ignores it while _busy is set.
            _busy = false; BtnCheck.IsEnabled = true; BtnStart.IsEnabled = true;
        }
    }

    /// <summary>Runs the force pull (ignore cutoffs) for the selected projects, then reports.</summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var sel = Selected();
        if (sel.Count == 0) { TxtStatus.Text = "Tick at least one project first."; return; }

        string names = string.Join("\n  • ", sel.Select(r => r.ProjectName));
        var confirm = MessageBox.Show(this,
            $"Force-pull ALL emails from the server for {sel.Count} project(s)?\n\n  • {names}\n\n" +
            "This downloads every email and attachment again, ignoring what's already saved. " +
            "It can take a long time. You can keep working, but leave Syderio open until it finishes.",
            "Force pull from server", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes cancels before the flag is set or buttons are disabled.
        if (confirm != MessageBoxResult.Yes) return;

        _busy = true;
        BtnCheck.IsEnabled = false; BtnStart.IsEnabled = false; BtnClose.IsEnabled = false;
        try
        {
            var result = await Task.Run(() =>
            {
                var archiver = new OutlookArchiver(_db) { IgnoreCutoff = true };   // the whole point
                using (archiver)
                {
                    if (!OutlookArchiver.IsOutlookRunning())
                        throw new InvalidOperationException("Outlook isn't open.");
                    archiver.Connect(attachRetries: 3);
                    // Progress captures the current synchronization context when constructed; on a
                    // pool thread there is none, so the callback marshals to the UI itself.
                    var progress = new Progress<string>(s => Dispatcher.Invoke(() => TxtStatus.Text = s));
                    return archiver.ArchiveMappings(sel.Select(r => r.Mapping).ToList(), progress);
                }
            });

            // Built from the archiver's result counters, for example "Done — 120 saved, 30 already
            // had, 2 other items, 1 error(s)."; the error part appears only when Errors is above
            // zero.
            TxtStatus.Text = $"Done — {result.Saved:N0} saved, {result.Skipped:N0} already had, " +
                             $"{result.NonMailItems:N0} other items" +
                             (result.Errors > 0 ? $", {result.Errors} error(s)." : ".");
        }
        catch (Exception ex)
        {
            TxtStatus.Text = ex.Message.Contains("Outlook isn't open")
                ? "Outlook isn't open — open Outlook and try again."
                : "Force pull failed: " + ex.Message;
            Logger.Warn("[ForcePull] failed: " + ex.Message);
        }
        finally
        {
            _busy = false;
            BtnCheck.IsEnabled = true; BtnStart.IsEnabled = true; BtnClose.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a count or pull is running, so the window stays open until the background
        // task ends.
        if (!_busy) Close();
    }
}

/*
 * A WPF window for tuning the Flo assistant. It edits the user's personal brief and, for owners
 * only, Flo's instructions and the company brief. It also switches proactive notice checks on or
 * off and lists personal, pending and approved company memory entries. The constructor stores its
 * services, builds the notice cards at once and hides owner tabs; the Loaded handler then fills
 * the text boxes and starts the memory load. Save handlers write through
 * FloPersonalisationService, FloNoticesWorker or FloMemoryService and set ChangesSaved. Every
 * memory action rebuilds the whole memory tab.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio;
using Syderio.Services;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.AiAssistant.Services.Notices;

namespace Syderio.Modules.AiAssistant.Views;

public partial class PersonaliseFloDialog : Window
{
    /// <summary>
    /// Loads and saves the personal brief, the instructions override and the company brief, and
    /// supplies the word counter used by all three counters.
    /// </summary>
    private readonly FloPersonalisationService _svc;
    private readonly SupabaseClient _supabase;
    private readonly string _userName;
    private readonly bool _isOwner;
    private readonly FloNoticesWorker? _notices;
    /// <summary>
    /// Maps each check key to its checkbox. BuildNoticeList fills it, and both notice button
    /// handlers read it to push every checkbox state back to the worker.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _noticeToggles = new();
    /// <summary>
    /// Becomes true after any successful brief or instructions save, an instructions reset, a
    /// notice save, or a notice run whether or not that run succeeded; it is never set back to
    /// false.
    /// </summary>
    public bool ChangesSaved { get; private set; }

    public PersonaliseFloDialog(FloPersonalisationService svc, SupabaseClient supabase,
        string userName, bool isOwner, FloNoticesWorker? notices = null)
    {
        InitializeComponent();
        _svc = svc;
        _supabase = supabase;
        _userName = userName;
        _isOwner = isOwner;
        _notices = notices;
        // Runs before the window loads and reads _notices, _supabase and _userName, so it must
        // follow the field assignments above.
        BuildNoticeList();
        // Non-owners get these tabs collapsed, and the Loaded handler below also skips loading
        // their contents.
        TabCompany.Visibility = isOwner ? Visibility.Visible : Visibility.Collapsed;
        TabInstructions.Visibility = isOwner ? Visibility.Visible : Visibility.Collapsed;
        // Falls back to "your company" when the running application is not App or its CompanyName
        // is null.
        TxtCompanyHeading.Text = $"How {(Application.Current as App)?.CompanyName ?? "your company"} wants Flo to behave";

        Loaded += async (_, _) =>
        {
            // A null brief, meaning none is stored, shows as an empty box.
            TxtPersonal.Text = svc.LoadPersonalBrief() ?? "";
            UpdatePersonalWordCount();
            // The task is discarded, so memory loads alongside the owner's company-brief fetch
            // instead of waiting for it; LoadMemoryTabAsync reports its own errors.
            _ = LoadMemoryTabAsync();
            if (isOwner)
            {
                // Only the owner sees and edits Flo's instructions and the company brief.
                TxtInstructions.Text = svc.LoadFloInstructionsForEditing();
                UpdateInstructionsWordCount();
                // Without this, clicking save before the fetch returns would send the still-empty
                // company box to the cloud.
                BtnSaveCompany.IsEnabled = false;
                BtnSaveCompany.Content = "Loading…";
                string? override_ = await svc.LoadCompanyBriefAsync(supabase);
                // A null result means no stored company brief, so the box starts empty.
                TxtCompany.Text = override_ ?? "";
                UpdateCompanyWordCount();
                BtnSaveCompany.IsEnabled = true;
                BtnSaveCompany.Content = "Save company brief";
            }
        };
    }

    private void TxtInstructions_TextChanged(object sender, TextChangedEventArgs e) => UpdateInstructionsWordCount();

    private void UpdateInstructionsWordCount()
    {
        // The 4000-word cap is soft: it only changes the label and colour and never blocks saving.
        // For example, 4200 words with no override reads "4,200 words · built-in default ⚠ over
        // 4000-word soft cap (still saves)" under an English culture.
        int n = FloPersonalisationService.CountWords(TxtInstructions.Text);
        int cap = 4000;
        // Reflects what is stored now, not what is typed, which is why the save and reset handlers
        // call this method again afterwards.
        string saved = _svc.HasFloInstructionsOverride() ? "custom (overrides the built-in default)" : "built-in default";
        TxtInstructionsWordCount.Text = $"{n:N0} words  ·  {saved}" + (n > cap ? $"  ⚠ over {cap}-word soft cap (still saves)" : "");
        // Red when over the cap, grey otherwise; a new brush is made on every text change.
        TxtInstructionsWordCount.Foreground = n > cap
            ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    private void BtnSaveInstructions_Click(object sender, RoutedEventArgs e)
    {
        // A false result means the write failed, and the message then points at the local app data
        // folder.
        bool saved = _svc.SaveFloInstructions(TxtInstructions.Text);
        TxtInstructionsStatus.Visibility = Visibility.Visible;
        if (saved)
        {
            TxtInstructionsStatus.Text = "✔ Saved — applies on your next message";
            TxtInstructionsStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            ChangesSaved = true;
            // Refreshes the counter so its label switches to the custom wording once the override
            // exists.
            UpdateInstructionsWordCount();
        }
        else
        {
            TxtInstructionsStatus.Text = "⚠ Couldn't save — check %LocalAppData%\\Syderio\\";
            TxtInstructionsStatus.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        }
    }

    private void BtnResetInstructions_Click(object sender, RoutedEventArgs e)
    {
        // Only Yes continues; No or closing the box leaves both the text and the stored
        // instructions untouched.
        if (System.Windows.MessageBox.Show(this,
                "Discard your custom instructions and put Flo's built-in default back?",
                "Reset Flo's instructions", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _svc.ResetFloInstructions();
        // Reloads whatever the service now returns for editing, so the box matches the stored
        // state after the reset.
        TxtInstructions.Text = _svc.LoadFloInstructionsForEditing();
        UpdateInstructionsWordCount();
        TxtInstructionsStatus.Visibility = Visibility.Visible;
        TxtInstructionsStatus.Text = "✔ Reset to the built-in default";
        TxtInstructionsStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        ChangesSaved = true;
    }

    private void TxtPersonal_TextChanged(object sender, TextChangedEventArgs e) => UpdatePersonalWordCount();

    private void UpdatePersonalWordCount()
    {
        int n = FloPersonalisationService.CountWords(TxtPersonal.Text);
        int cap = 1500;
        // Same soft-cap rule as the instructions, with a cap of 1500. For example, 900 words reads
        // "900 words  (soft cap 1500)" and 1600 reads "1,600 words  ⚠ over 1500-word soft cap
        // (still saves)".
        TxtPersonalWordCount.Text = $"{n:N0} words" + (n > cap ? $"  ⚠ over {cap}-word soft cap (still saves)" : $"  (soft cap {cap})");
        TxtPersonalWordCount.Foreground = n > cap
            ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    private void BtnSavePersonal_Click(object sender, RoutedEventArgs e)
    {
        // A synchronous save that reports success as a bool, unlike the async company save, which
        // returns an error text.
        bool saved = _svc.SavePersonalBrief(TxtPersonal.Text);
        TxtPersonalStatus.Visibility = Visibility.Visible;
        if (saved)
        {
            TxtPersonalStatus.Text = "✔ Saved";
            TxtPersonalStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            ChangesSaved = true;
        }
        else
        {
            TxtPersonalStatus.Text = "⚠ Couldn't save — check %LocalAppData%\\Syderio\\";
            TxtPersonalStatus.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        }
    }

    private void TxtCompany_TextChanged(object sender, TextChangedEventArgs e) => UpdateCompanyWordCount();

    private void UpdateCompanyWordCount()
    {
        // Uses the same 1500-word soft cap and wording as the personal brief.
        int n = FloPersonalisationService.CountWords(TxtCompany.Text);
        int cap = 1500;
        TxtCompanyWordCount.Text = $"{n:N0} words" + (n > cap ? $"  ⚠ over {cap}-word soft cap (still saves)" : $"  (soft cap {cap})");
        TxtCompanyWordCount.Foreground = n > cap
            ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    private async void BtnSaveCompany_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the await so a second click can't start another save of the same text.
        BtnSaveCompany.IsEnabled = false;
        BtnSaveCompany.Content = "Saving…";
        // On failure, err is shown after the warning sign.
        var (ok, err) = await _svc.SaveCompanyBriefAsync(_supabase, TxtCompany.Text, _userName);
        TxtCompanyStatus.Visibility = Visibility.Visible;
        if (ok)
        {
            TxtCompanyStatus.Text = "✔ Saved to the cloud";
            TxtCompanyStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            ChangesSaved = true;
        }
        else
        {
            TxtCompanyStatus.Text = "⚠ " + err;
            TxtCompanyStatus.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
            // copy so the owner doesn't lose their typing
            try { System.Windows.Clipboard.SetText(TxtCompany.Text ?? ""); } catch { }
        }
        // Restored after either outcome so the owner can try again.
        BtnSaveCompany.IsEnabled = true;
        BtnSaveCompany.Content = "Save company brief";
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ── Proactive notices (read-only checks) ──
    private void BuildNoticeList()
    {
        // Clearing both the cards and the dictionary keeps a rebuild from leaving stale toggles
        // behind.
        NoticeList.Children.Clear();
        _noticeToggles.Clear();
        // Without a worker there are no toggles, and both notice button handlers return early.
        if (_notices == null)
        {
            NoticeList.Children.Add(new TextBlock { Text = "Notices unavailable in this session.",
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)), FontSize = 12 });
            return;
        }
        var app = Application.Current as App;
        // The checks are built here only to read each one's key, label and description.
        // TimesheetSync is null when the application is not App, and a null user name becomes "".
        foreach (var check in FloNoticesWorker.BuildDefaultChecks(
                     app?.TimesheetSync, _supabase, _userName ?? "", null))
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(42, 42, 62)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            var panel = new StackPanel();
            var cb = new CheckBox
            {
                Content = check.Label,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                IsChecked = _notices.IsEnabled(check.Key)
            };
            // If two checks shared a key, both cards would show, but only the later checkbox would
            // be saved.
            _noticeToggles[check.Key] = cb;
            panel.Children.Add(cb);
            panel.Children.Add(new TextBlock
            {
                Text = check.Description,
                Foreground = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22, 3, 0, 0)
            });
            card.Child = panel;
            NoticeList.Children.Add(card);
        }
    }

    private void BtnSaveNotices_Click(object sender, RoutedEventArgs e)
    {
        if (_notices == null) return;
        // An indeterminate (null) checkbox counts as disabled.
        foreach (var (k, cb) in _noticeToggles)
            _notices.SetEnabled(k, cb.IsChecked == true);
        TxtNoticesStatus.Visibility = Visibility.Visible;
        TxtNoticesStatus.Text = "✔ Saved";
        ChangesSaved = true;
    }

    private async void BtnRunNoticesNow_Click(object sender, RoutedEventArgs e)
    {
        if (_notices == null) return;
        // Commit current toggle state first so "run now" reflects what's on screen.
        foreach (var (k, cb) in _noticeToggles)
            _notices.SetEnabled(k, cb.IsChecked == true);
        // Disabled for the whole run so it can't be started twice; the finally block restores it.
        BtnRunNoticesNow.IsEnabled = false;
        BtnRunNoticesNow.Content = "Checking…";
        // An exception from RunOnceAsync is shown in the status line instead of escaping this
        // async void handler, and "Ran" is shown only when the run completes.
        try
        {
            await _notices.RunOnceAsync();
            TxtNoticesStatus.Text = "✔ Ran — any fired checks added a task to your Planner.";
        }
        catch (Exception ex)
        {
            TxtNoticesStatus.Text = "⚠ Couldn't run the checks: " + ex.Message;
        }
        finally
        {
            BtnRunNoticesNow.IsEnabled = true;
            BtnRunNoticesNow.Content = "Check now";
            TxtNoticesStatus.Visibility = Visibility.Visible;
            // Set even when the run fails, because the toggles were already committed to the
            // worker above.
            ChangesSaved = true;
        }
    }

    // ── Memory tab (FLO-MEMORY) ──

    private async void BtnRefreshMemory_Click(object sender, RoutedEventArgs e) => await LoadMemoryTabAsync();

    /// <summary>
    /// Refreshes the FloMemoryService singleton, takes personal and company snapshots, then reads
    /// pending proposals. Any failure returns before a list is cleared, so the rows already on
    /// screen stay. Every row action awaits its service call, shows the result and then calls this
    /// method again to rebuild all three lists.
    /// </summary>
    private async Task LoadMemoryTabAsync()
    {
        // Blocks overlapping refreshes from this button while a load is running.
        BtnRefreshMemory.IsEnabled = false;
        try
        {
            var svc = FloMemoryService.Instance;
            var refreshed = await svc.RefreshAsync();
            // Returning here skips clearing the lists, so the last good view stays visible.
            if (!refreshed.Succeeded)
            {
                ShowMemoryStatus("Couldn't load memory: " + refreshed.Error);
                return;
            }
            // Snapshots are taken only after a successful refresh, so they reflect the fresh data.
            var personal = svc.PersonalSnapshot();
            var company = svc.CompanySnapshot();
            var pending = await svc.ReadPendingCompanyAsync();
            if (!pending.Succeeded)
            {
                ShowMemoryStatus("Couldn't load memory: " + pending.Error);
                return;
            }

            // Personal — every member can forget their own entries.
            MemoryPersonalList.Children.Clear();
            // An empty personal list gets a hint note instead of rows.
            if (personal.Count == 0)
                MemoryPersonalList.Children.Add(MemoryEmptyNote("Nothing yet — teach Flo in chat: \"remember that my engineers are …\""));
            foreach (var m in personal)
            {
                // Rows read "Title: Content", or just the content when the title is blank. For
                // example, Title "Crew" and Content "meets at 8" gives "Crew: meets at 8".
                var row = MemoryRow(
                    (string.IsNullOrWhiteSpace(m.Title) ? "" : m.Title + ": ") + m.Content,
                    "Forget",
                    async () =>
                    {
                        // The service returns "ok" on success; any other string is shown as the
                        // reason it failed.
                        string r = await FloMemoryService.Instance.ForgetPersonalAsync(m.Id);
                        ShowMemoryStatus(r == "ok" ? "✔ Forgotten." : "Couldn't forget: " + r);
                        // Reloads after every attempt, successful or not, so the list matches the
                        // server.
                        await LoadMemoryTabAsync();
                    });
                MemoryPersonalList.Children.Add(row);
            }

            // Pending — company memory proposals awaiting a curator's approval.
            var pendingRows = pending.Rows;
            MemoryPendingList.Children.Clear();
            // With no pending proposals the heading is hidden and no empty note is added.
            TxtMemoryPendingHeading.Visibility = pendingRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var m in pendingRows)
            {
                string meta = (string.IsNullOrWhiteSpace(m.Title) ? "" : m.Title + ": ") + m.Content
                              + "  — proposed by " + (string.IsNullOrWhiteSpace(m.ProposedByName) ? "someone" : m.ProposedByName);
                // Curators get Approve and Reject buttons; everyone else sees the same text with
                // an awaiting note and no buttons.
                if (svc.IsCurator)
                {
                    MemoryPendingList.Children.Add(MemoryRow(meta, "Approve", async () =>
                    {
                        string r = await FloMemoryService.Instance.DecideCompanyAsync(m.Id, true);
                        // Passing true approves the proposal and false rejects it, with the same
                        // "ok" rule as forgetting.
                        ShowMemoryStatus(r == "ok" ? "✔ Approved — live for the whole team." : "Couldn't approve: " + r);
                        await LoadMemoryTabAsync();
                    }, "Reject", async () =>
                    {
                        string r = await FloMemoryService.Instance.DecideCompanyAsync(m.Id, false);
                        ShowMemoryStatus(r == "ok" ? "✔ Rejected." : "Couldn't reject: " + r);
                        await LoadMemoryTabAsync();
                    }));
                }
                else
                {
                    MemoryPendingList.Children.Add(MemoryRow(meta + "  (awaiting a curator)", null, null));
                }
            }

            // Company — approved, read-only for non-curators; curators can remove.
            MemoryCompanyList.Children.Clear();
            // An empty approved list shows a note, as the personal list does.
            if (company.Count == 0)
                MemoryCompanyList.Children.Add(MemoryEmptyNote("No approved company memory yet."));
            foreach (var m in company)
            {
                string label = (string.IsNullOrWhiteSpace(m.Title) ? "" : m.Title + ": ") + m.Content;
                // Only curators get a Remove button on approved company entries.
                if (svc.IsCurator)
                {
                    MemoryCompanyList.Children.Add(MemoryRow(label, "Remove", async () =>
                    {
                        string r = await FloMemoryService.Instance.ForgetCompanyAsync(m.Id);
                        ShowMemoryStatus(r == "ok" ? "✔ Removed from company memory." : "Couldn't remove: " + r);
                        await LoadMemoryTabAsync();
                    }));
                }
                else
                {
                    MemoryCompanyList.Children.Add(MemoryRow(label, null, null));
                }
            }
        }
        catch (Exception ex)
        {
            // Catches exceptions thrown by the service calls or while building rows, and shows
            // them in the memory status line.
            ShowMemoryStatus("Couldn't load memory: " + ex.Message);
        }
        finally
        {
            BtnRefreshMemory.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only ever makes the status visible and replaces its text; the next status message overwrites
    /// the previous one.
    /// </summary>
    private void ShowMemoryStatus(string text)
    {
        TxtMemoryStatus.Text = text;
        TxtMemoryStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The grey wrapped note shown when a memory list is empty.
    /// </summary>
    private static TextBlock MemoryEmptyNote(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 0, 0, 4)
    };

    /// <summary>Optional label + async handler pairs are rendered as small buttons. The second pair is for dual-action rows (Approve + Reject).</summary>
    private static Border MemoryRow(string text, string? action1, Func<Task>? onAction1, string? action2 = null, Func<Task>? onAction2 = null)
    {
        // Two columns: the star column lets the label wrap across the spare width, and the auto
        // column holds the buttons.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock
        {
            Text = text,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A button is added only when both its label and its handler are set. Approve is green,
        // any other first action such as Forget or Remove is slate, and the second action is
        // always red.
        if (action1 != null && onAction1 != null)
            buttons.Children.Add(MemoryRowButton(action1, onAction1,
                r: action1 == "Approve" ? (byte)16 : (byte)58, g: action1 == "Approve" ? (byte)185 : (byte)58, b: action1 == "Approve" ? (byte)129 : (byte)94));
        if (action2 != null && onAction2 != null)
            buttons.Children.Add(MemoryRowButton(action2, onAction2, r: 185, g: 28, b: 28));
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 62)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = grid
        };
    }

    /// <summary>
    /// Builds a borderless coloured button that runs an async handler; the row builder supplies the
    /// colour bytes.
    /// </summary>
    private static Button MemoryRowButton(string label, Func<Task> onClick, byte r, byte g, byte b)
    {
        var btn = new Button
        {
            Content = label,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 11,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Color.FromRgb(r, g, b)),
            Foreground = System.Windows.Media.Brushes.White
        };
        // The button is disabled while its handler runs to stop repeat clicks, and the finally
        // block re-enables it even if the handler throws. Because handlers rebuild the list, the
        // button may already be detached by then.
        btn.Click += async (_, _) =>
        {
            btn.IsEnabled = false;
            try { await onClick(); }
            finally { btn.IsEnabled = true; }
        };
        return btn;
    }
}

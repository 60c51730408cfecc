/*
 * Drives the WPF page for one diary site. It holds the site summary, the day being viewed and the
 * project's section switches, and from them fills the visit header, the hosted entry view, the
 * instruction, NCR and approval registers, and a card of undelivered register e-mails. On load,
 * the section settings and the day's entry are fetched together. The registers are read only after
 * the sections finish, because the approvals list depends on the "approvals" switch. Modal dialogs
 * that return true trigger a reload of just the part they affect, and navigation swaps the parent
 * ContentControl's Content for another view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;
using Syderio.Services;
using Path = System.IO.Path;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Detail view for a single diary site: visit-aware site name with check-in /
/// check-out, the day's entry, and the site's registers.
/// </summary>
public partial class SiteView
{
    private readonly DiaryReadService          _diary;
    private readonly DiaryWriteService         _write;
    private readonly SupabaseClient            _supabase;
    /// <summary>
    /// Not readonly because RefreshVisitAsync replaces it with a new SiteSummary carrying the
    /// latest open visit.
    /// </summary>
    private          SiteSummary               _site;
    private readonly SiteEntryView             _entryView;
    private          bool                      _sectionsLoaded;
    /// <summary>
    /// Stays null until GetProjectSettingsAsync returns a value; ApplySections shows the setup
    /// banner whenever it is null.
    /// </summary>
    private          DiaryProjectSettings?     _projectSettings;

    /// <summary>
    /// Day shown in the entry view and passed to the editor dialogs; the next-day button never
    /// moves it past today.
    /// </summary>
    private DateTime _currentDate = DateTime.Today;
    /// <summary>
    /// Starts as a copy of the default switches, so the registers and the entry editor have values
    /// before LoadSectionsAsync replaces the whole dictionary.
    /// </summary>
    private Dictionary<string, bool> _sections = new(DiaryProjectSettings.DefaultSections);

    public SiteView(
        DiaryReadService  diary,
        DiaryWriteService write,
        SupabaseClient    supabase,
        SiteSummary       site)
    {
        InitializeComponent();

        _diary    = diary;
        _write    = write;
        _supabase = supabase;
        _site     = site;
        TxtSiteName.Text = site.DisplayName;

        // Runs in the constructor so the header and date show straight away from the passed-in
        // summary, before any async load.
        RenderVisitState();
        UpdateDateLabel();

        // Created once and kept for the view's lifetime; ReloadEntryAsync only asks it to load a
        // different site day.
        _entryView = new SiteEntryView(_diary, new StorageHelper(_supabase));
        EntryHost.Children.Add(_entryView);

        Loaded += async (_, _) =>
        {
            ApplyPmMenuVisibility();
            // Subscribed on Loaded and removed on Unloaded, so each load/unload cycle stays
            // balanced.
            RegisterMailFailures.Changed += OnRegisterMailFailuresChanged;
            RefreshFailedMail();

            // Load sections and the day's entry in parallel. The registers wait for the sections.
            var entryTask = ReloadEntryAsync();
            await LoadSectionsAsync();
            // ReloadRegistersAsync starts only here because it reads _sections to decide whether
            // to fetch approvals.
            await Task.WhenAll(entryTask, ReloadRegistersAsync());
        };

        Unloaded += (_, _) => RegisterMailFailures.Changed -= OnRegisterMailFailuresChanged;
    }

    private void OnRegisterMailFailuresChanged()
    {
        // Hop back onto the UI thread before touching the card.
        Dispatcher.BeginInvoke(new Action(RefreshFailedMail));
    }

    /// <summary>Shows the register e-mails for this site that could not be delivered.</summary>
    private void RefreshFailedMail()
    {
        // Failures are looked up by the site target's id as a string.
        IReadOnlyList<RegisterMailFailure> failures = RegisterMailFailures.ForTarget(_site.Target.Id.ToString());
        FailedMailList.ItemsSource = failures;
        FailedMailCard.Visibility = failures.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Replays a failed register e-mail
    /// (see <see cref="RegisterMailFailures.ResendAsync"/>).</summary>
    private async void BtnResendMail_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries its failure; clicks on non-resendable failures do
        // nothing.
        if (sender is not Button { Tag: RegisterMailFailure failure } button || !failure.CanResend)
            return;

        // Disabled while the resend is awaited so a second click cannot queue it twice; it is
        // re-enabled only when queuing fails.
        button.IsEnabled = false;
        bool queued = await RegisterMailFailures.ResendAsync(failure);

        if (!queued)
        {
            button.IsEnabled = true;
            MessageBox.Show(Window.GetWindow(this), "Syderio could not queue that email again. " +
                            "Check that the project's diary folder is available and try again.",
                            "Resend email", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // On success the list is rebuilt from RegisterMailFailures rather than editing this row.
        RefreshFailedMail();
    }

    private async Task LoadSectionsAsync()
    {
        try
        {
            // Settings are read before sections. If either call throws, ApplySections is skipped
            // and the previous _sections and card visibility stay in place; only a warning is
            // logged.
            _projectSettings = await _diary.GetProjectSettingsAsync(_site.Target.Id);
            _sections = await _diary.GetSectionsAsync(_site.Target.Id);
            _sectionsLoaded = true;
            ApplySections();
        }
        catch (Exception ex) { Logger.Warn("SiteView.LoadSectionsAsync failed: " + ex.Message); }
    }

    private void ApplySections()
    {
        SetupBanner.Visibility = _projectSettings == null
            ? Visibility.Visible
            : Visibility.Collapsed;

        // GetValueOrDefault gives false for a missing key, so the approvals card is hidden unless
        // the switch is present and true.
        ApprovalsCard.Visibility =
            _sections.GetValueOrDefault("approvals")
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Personnel and programme tools are only for PMs: shown for PMs and
    /// tenant owners, hidden from everyone else.
    /// </summary>
    private void ApplyPmMenuVisibility()
    {
        // The null-conditionals make a missing App or TimesheetSync count as "not a manager".
        bool isPm    = (Application.Current as App)?.TimesheetSync?.IsManager == true;
        bool isOwner = (Application.Current as App)?.IsTenantOwner == true;
        PmAdminBar.Visibility = (isPm || isOwner) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderVisitState()
    {
        bool checkedIn = _site.IsCheckedIn;
        BtnCheckIn.Visibility  = checkedIn ? Visibility.Collapsed : Visibility.Visible;
        BtnCheckOut.Visibility = checkedIn ? Visibility.Visible   : Visibility.Collapsed;

        if (checkedIn && _site.OpenVisit is { } visit)
        {
            // Check-in time is shown in local time, as hours and minutes.
            string since = visit.CheckInAt.ToLocalTime().ToString("HH:mm");
            // The "0.#" format keeps at most one decimal, so 12345.67 shows as "start km 12345.7"
            // and 120 shows as "start km 120".
            string km    = visit.StartKm is { } s ? $"start km {s:0.#}" : "no start km";
            TxtVisitSubtitle.Text = $"On site since {since} · {km}";
        }
        else
        {
            TxtVisitSubtitle.Text = "No open visit";
        }
    }

    /// <summary>Re-reads the open visit after a check-in / check-out dialog closes.</summary>
    private async Task RefreshVisitAsync()
    {
        try
        {
            var openVisit = await _diary.GetOpenVisitAsync(_site.Target.Id);
            // Keeps both targets and swaps in the fetched visit, which may be null once checked
            // out.
            _site = new SiteSummary(_site.Target, _site.UserTarget, openVisit);
            RenderVisitState();
        }
        catch (Exception ex) { Logger.Warn("SiteView.RefreshVisitAsync failed: " + ex.Message); }
    }

    private void UpdateDateLabel()
    {
        // Only today and the day before get a label; older days show the bare date text.
        string label = _currentDate.Date == DateTime.Today ? "Today"
                     : _currentDate.Date == DateTime.Today.AddDays(-1) ? "Yesterday"
                     : null;
        // A fixed en-ZA culture keeps the day and month names and their order the same whatever
        // the machine's culture is.
        string dateText = _currentDate.ToString("dddd, d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-ZA"));
        TxtCurrentDate.Text = label != null ? $"{label} · {dateText}" : dateText;
        // Next is allowed only for past days, matching the guard in BtnNextDay_Click.
        BtnNextDay.IsEnabled = _currentDate.Date < DateTime.Today;
        BtnToday.IsEnabled   = _currentDate.Date != DateTime.Today;
    }

    private async Task ReloadEntryAsync()
    {
        await _entryView.LoadAsync(_site.Target.Id, _currentDate, _site.Target);
    }

    private async Task ReloadRegistersAsync()
    {
        try
        {
            // All three requests are started before any is awaited, so they run together. When
            // approvals are switched off, an already-finished empty list stands in for that
            // request.
            var instructionsTask = _diary.ListInstructionsAsync(_site.Target.Id);
            var ncrsTask = _diary.ListNcrsAsync(_site.Target.Id);
            var approvalsTask = _sections.GetValueOrDefault("approvals")
                ? _diary.ListApprovalsAsync(_site.Target.Id)
                : Task.FromResult(new List<DiaryApproval>());

            await Task.WhenAll(instructionsTask, ncrsTask, approvalsTask);

            // Result does not block here because WhenAll has completed; a failed request surfaces
            // at the await and ends in the catch, leaving every list as it was.
            var instructions = instructionsTask.Result;
            InstructionList.ItemsSource = instructions;
            TxtInstructionCount.Text = $"{instructions.Count} on this site";

            var ncrs = ncrsTask.Result;
            NcrList.ItemsSource = ncrs;
            TxtNcrCount.Text = $"{ncrs.Count} on this site";

            // With the switch off, the approval list and count are left untouched; ApplySections
            // keeps their card hidden.
            if (_sections.GetValueOrDefault("approvals"))
            {
                var approvals = approvalsTask.Result;
                ApprovalList.ItemsSource = approvals;
                TxtApprovalCount.Text = $"{approvals.Count} on this site";
            }
        }
        catch (Exception ex) { Logger.Warn("SiteView.ReloadRegistersAsync failed: " + ex.Message); }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // Navigation works only when the view sits directly in a ContentControl; otherwise the
        // click does nothing.
        if (Parent is ContentControl cc)
        {
            cc.Content = new SiteListView(_diary, _write, _supabase);
        }
    }

    private void BtnMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu is { } menu)
        {
            // Setting PlacementTarget lets a left click open the button's context menu anchored to
            // that button.
            menu.PlacementTarget = btn;
            menu.IsOpen = true;
        }
    }

    private void MnuLogsheet_Click(object sender, RoutedEventArgs e)
    {
        var logsheetView = new LogsheetView(_diary, _write, _supabase);
        if (Parent is ContentControl cc)
        {
            cc.Content = logsheetView;
        }
    }

    private async void MnuRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the Loaded handler, refresh runs each step in turn. Sections still come before
        // registers so the approvals switch is current.
        await RefreshVisitAsync();
        await LoadSectionsAsync();
        await ReloadEntryAsync();
        await ReloadRegistersAsync();
    }

    private async void BtnSetup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SetupDiaryDialog(_diary, _write, _site.Target.Id)
        {
            Owner = Window.GetWindow(this)
        };
        // After setup only the sections and registers are reloaded; the day's entry is left as it
        // is.
        if (dialog.ShowDialog() == true)
        {
            await LoadSectionsAsync();
            await ReloadRegistersAsync();
        }
    }

    private void BtnPersonnel_Click(object sender, RoutedEventArgs e)
    {
        if (Parent is ContentControl cc)
            cc.Content = new ProjectPersonnelView(_diary, _write, _supabase, _site);
    }

    private void BtnProgramme_Click(object sender, RoutedEventArgs e)
    {
        if (Parent is ContentControl cc)
            cc.Content = new ProgrammeView(_diary, _write, _supabase, _site);
    }

    private async void BtnCheckIn_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CheckInDialog(_write, _site.Target.Id, _site.DisplayName)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true) await RefreshVisitAsync();
    }

    private async void BtnCheckOut_Click(object sender, RoutedEventArgs e)
    {
        // Without an open visit there is nothing to check out, so no dialog is shown.
        if (_site.OpenVisit is null) return;
        var dialog = new CheckOutDialog(_write, _site.OpenVisit, _site.DisplayName)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true) await RefreshVisitAsync();
    }

    private async void BtnPrevDay_Click(object sender, RoutedEventArgs e)
    {
        // Going back has no lower limit.
        _currentDate = _currentDate.AddDays(-1);
        UpdateDateLabel();
        await ReloadEntryAsync();
    }

    private async void BtnNextDay_Click(object sender, RoutedEventArgs e)
    {
        // Guards against moving past today even if the button were somehow enabled.
        if (_currentDate.Date >= DateTime.Today) return;
        _currentDate = _currentDate.AddDays(1);
        UpdateDateLabel();
        await ReloadEntryAsync();
    }

    private async void BtnToday_Click(object sender, RoutedEventArgs e)
    {
        // Resets to today at midnight, which also disables the next and today buttons through
        // UpdateDateLabel.
        _currentDate = DateTime.Today;
        UpdateDateLabel();
        await ReloadEntryAsync();
    }

    private async void BtnNewEntry_Click(object sender, RoutedEventArgs e)
    {
        // The editor gets the current section switches, so it reflects the last successful
        // LoadSectionsAsync or the defaults.
        var dialog = new EntryEditorDialog(_diary, _write, _site, _currentDate, _sections)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            await ReloadEntryAsync();
        }
    }

    private async void BtnNewInstruction_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new InstructionEditorDialog(_write, _site.Target.Id, _site.DisplayName, _currentDate)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            await ReloadRegistersAsync();
        }
    }

    private async void BtnNewNcr_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new NcrEditorDialog(_write, _site.Target.Id, _site.DisplayName, _currentDate)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            await ReloadRegistersAsync();
        }
    }

    private async void BtnNewApproval_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ApprovalEditorDialog(_write, _site.Target.Id, _site.DisplayName, _currentDate)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            await ReloadRegistersAsync();
        }
    }

    private async void BtnVoice_Click(object sender, RoutedEventArgs e)
    {
        // Voice notes and meetings use the same dialog and differ only in the kind string passed
        // here.
        var dialog = new RecordAudioDialog(_write, "voice_note", _site.Target.Id, default, _site.DisplayName, _currentDate)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            await ReloadEntryAsync();
        }
    }

    private async void BtnMeeting_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new RecordAudioDialog(_write, "meeting", _site.Target.Id, default, _site.DisplayName, _currentDate)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            await ReloadEntryAsync();
        }
    }

    private async void RegisterCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The card's Tag picks the detail dialog; a tag of any other type opens nothing and
        // triggers no reload.
        if (sender is not FrameworkElement fe) return;

        bool changed = false;

        if (fe.Tag is DiaryInstruction instruction)
        {
            var dialog = new InstructionDetailDialog(_write, instruction)
            {
                Owner = Window.GetWindow(this)
            };
            changed = dialog.ShowDialog() == true;
        }
        else if (fe.Tag is DiaryNcr ncr)
        {
            var dialog = new NcrDetailDialog(_write, ncr)
            {
                Owner = Window.GetWindow(this)
            };
            changed = dialog.ShowDialog() == true;
        }
        else if (fe.Tag is DiaryApproval approval)
        {
            var dialog = new ApprovalDetailDialog(_write, approval)
            {
                Owner = Window.GetWindow(this)
            };
            changed = dialog.ShowDialog() == true;
        }

        // Registers are reloaded only when the chosen dialog returned true.
        if (changed)
        {
            await ReloadRegistersAsync();
        }
    }
}

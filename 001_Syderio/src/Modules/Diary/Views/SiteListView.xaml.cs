/*
 * Shows the user's pinned sites as a card list and lets them open other Diary views from it. On
 * load and on refresh it fetches site summaries, then shows exactly one of the loading, empty,
 * error or list panels and fills in the footer. Navigation replaces the Content of the parent
 * ContentControl with a new LogsheetView or SiteView, built from the same three services. Pinning
 * opens a modal dialog and reloads the list only if the dialog reports success.
 */
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.Diary.Services;
using Syderio.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// View B in the Diary module — the pinned-sites home + entry point to
/// the logsheet.
/// </summary>
public partial class SiteListView : UserControl
{
    /// <summary>
    /// The three services are not used by this view's own loading beyond _diary; they are passed on
    /// to each child view or dialog it creates.
    /// </summary>
    private readonly DiaryReadService  _diary;
    private readonly DiaryWriteService _write;
    private readonly SupabaseClient    _supabase;
    /// <summary>
    /// Replaced on each successful load; after a failed load the old list stays here but ShowError
    /// hides it.
    /// </summary>
    private List<SiteSummary>          _sites = new();

    public SiteListView(DiaryReadService diary, DiaryWriteService write, SupabaseClient supabase)
    {
        InitializeComponent();
        _diary    = diary;
        _write    = write;
        _supabase = supabase;

        // Runs each time the control raises Loaded, so every time it is shown again it refetches
        // the list.
        Loaded += async (_, _) => await LoadAsync();
    }

    // ── Data loading ───────────────────────────────────────────────

    private async Task LoadAsync()
    {
        ShowLoading();
        try
        {
            // Any failure here, including one from ShowSites, is logged and shown in the error
            // panel instead of being thrown.
            _sites = await _diary.ListPinnedSitesAsync();
            ShowSites();
        }
        catch (Exception ex)
        {
            Logger.Warn($"SiteListView.LoadAsync failed: {ex.Message}");
            ShowError(ex.Message);
        }
    }

    private void ShowLoading()
    {
        LoadingPanel.Visibility = Visibility.Visible;
        EmptyPanel  .Visibility = Visibility.Collapsed;
        ErrorPanel  .Visibility = Visibility.Collapsed;
        ListScroller.Visibility = Visibility.Collapsed;
        FooterText  .Text       = "";
    }

    private void ShowSites()
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ErrorPanel  .Visibility = Visibility.Collapsed;

        if (_sites.Count == 0)
        {
            EmptyPanel  .Visibility = Visibility.Visible;
            ListScroller.Visibility = Visibility.Collapsed;
            FooterText  .Text       = "0 sites pinned.";
            return;
        }

        EmptyPanel  .Visibility = Visibility.Collapsed;
        ListScroller.Visibility = Visibility.Visible;
        SitesList   .ItemsSource = _sites;

        // Example: 3 pinned sites with 1 checked in gives "3 site(s) pinned · 1 open visit(s)";
        // with none checked in, "3 site(s) pinned.".
        var openCount = _sites.Count(s => s.IsCheckedIn);
        FooterText.Text = openCount > 0
            ? $"{_sites.Count} site(s) pinned · {openCount} open visit(s)"
            : $"{_sites.Count} site(s) pinned.";
    }

    private void ShowError(string message)
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        EmptyPanel  .Visibility = Visibility.Collapsed;
        ListScroller.Visibility = Visibility.Collapsed;
        ErrorPanel  .Visibility = Visibility.Visible;
        ErrorMessage.Text       = message;
        FooterText  .Text       = "";
    }

    // ── Toolbar events ─────────────────────────────────────────────

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void BtnLogsheet_Click(object sender, RoutedEventArgs e)
    {
        // Fresh LogsheetView instance.
        var view = new LogsheetView(_diary, _write, _supabase);

        // Swapping only works when the direct Parent is a ContentControl; otherwise the view stays
        // as is and only a warning is logged.
        if (Parent is ContentControl host)
            host.Content = view;
        else
            Logger.Warn("SiteListView: could not locate ContentControl parent to swap to LogsheetView.");
    }

    private async void BtnPin_Click(object sender, RoutedEventArgs e)
    {
        // Open the pin dialog once time tracker sync is available and, on
        // success, reload so the new SiteSummary appears in the card list
        // immediately.
        var app = System.Windows.Application.Current as App
            ?? throw new InvalidOperationException("App.Current is not the Syderio App.");
        var timesheetSync = app.TimesheetSync;
        // Sync can still be null while the app is starting, so the user is asked to retry rather
        // than given a dialog.
        if (timesheetSync == null)
        {
            System.Windows.MessageBox.Show("Time tracker sync isn't ready — try again in a moment.",
                "Pin a site", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new PinSiteDialog(_diary, _write, timesheetSync, app.ProjectNameLookup)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        // ShowDialog returns a nullable bool; only true causes a reload, while false or null
        // leaves the list unchanged.
        if (dialog.ShowDialog() == true)
            await LoadAsync();
    }

    private void SiteRow_Click(object sender, RoutedEventArgs e)
    {
        // Each row button carries its SiteSummary in Tag; a click from any other sender is
        // ignored.
        if (sender is not Button { Tag: SiteSummary site }) return;

        var view = new SiteView(_diary, _write, _supabase, site);
        if (Parent is ContentControl host)
            host.Content = view;
        else
            Logger.Warn("SiteListView: could not locate ContentControl parent to swap to SiteView.");
    }
}

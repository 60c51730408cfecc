using System.Windows;
using System.Windows.Controls;
using Syderio.Services.CompanyJoin;

namespace Syderio.Shell;

/// <summary>
/// A banner shown while managers still have people to let in. The user can hide it for this
/// sitting without resolving anything, and it reappears if a new request arrives. On an account
/// with no company it shows a note with a button to the join window instead.
/// </summary>
public partial class JoinRequestsBanner : System.Windows.Controls.UserControl
{
    private JoinRequestWatcher? _watcher;
    private Action? _review;
    private Action? _openNoCompany;
    private bool _noCompany;

    /// <summary>The pending count the user last hid the banner at. -1 means it has not been hidden.</summary>
    private int _hiddenAt = -1;

    public JoinRequestsBanner()
    {
        InitializeComponent();
        BtnAction.Content = "Review requests";
    }

    /// <summary>Show the on-company version, fed by the watcher, with a button that opens the people list.</summary>
    public void Attach(JoinRequestWatcher watcher, Action review)
    {
        _review = review;
        if (_watcher is not null)
        {
            _watcher.Changed -= OnChanged;
        }
        _watcher = watcher;
        if (_watcher is not null)
        {
            _watcher.Changed += OnChanged;
        }
        Refresh();
    }

    /// <summary>Show the off-company note with a button that opens the join window.</summary>
    public void ShowNoCompanyNote(Action open)
    {
        // The no-company note takes priority over the request banner until it is cleared.
        _noCompany = true;
        _openNoCompany = open;
        Refresh();
    }

    public void ClearNoCompanyNote()
    {
        _noCompany = false;
        _openNoCompany = null;
        Refresh();
    }

    private void OnChanged()
    {
        // Refresh on the UI thread.
        Dispatcher.BeginInvoke((Action)Refresh);
    }

    private void Refresh()
    {
        if (_noCompany)
        {
            TxtMessage.Text = "You have not joined a company yet.";
            BtnAction.Content = "Open";
            Root.Visibility = Visibility.Visible;
            return;
        }

        int pending = _watcher?.PendingCount ?? 0;
        bool manager = _watcher?.IsManager == true;
        // Stays hidden while the count is the one hidden at. For example, hidden at 2: a count of
        // 2 stays hidden, 3 shows it again.
        bool hidden = _hiddenAt >= 0 && pending == _hiddenAt;
        // Only a rise clears the hide. If the count drops, say from 2 to 1, the hide is kept, but
        // the banner shows since the count no longer matches.
        if (pending != _hiddenAt && _hiddenAt >= 0 && pending > _hiddenAt)
        {
            _hiddenAt = -1; // A fresh request put it back.
        }

        bool show = CompanyJoinPolicy.ShowBanner(manager, pending) && !hidden;
        TxtMessage.Text = JoinText.BannerText(pending, _watcher?.CompanyName);
        BtnAction.Content = "Review requests";
        Root.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        if (_noCompany)
        {
            _openNoCompany?.Invoke();
        }
        else
        {
            _review?.Invoke();
        }
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        // Remembers the count at the moment of hiding; Refresh compares later counts against it.
        _hiddenAt = _watcher?.PendingCount ?? 0;
        Root.Visibility = Visibility.Collapsed;
    }
}

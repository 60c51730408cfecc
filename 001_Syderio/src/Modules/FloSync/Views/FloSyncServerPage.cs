/*
 * Puts a header bar above a FloSyncView built for a server window; the bar shows whether the
 * reader may change folder access and offers Change (sign in) or Sign out. Every read of CanManage
 * or SignedInText is wrapped so that a throwing sign-in service reads as read only. The sign-in
 * Changed event, ChangeAsync and SignOut all end by calling UpdateBar and then the view's
 * RefreshNow, so the header and the rows follow the same sign-in state. A _busy flag makes a
 * second Change click a no-op while a sign-in is being awaited.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;
namespace Syderio.Modules.FloSync.Views;
public sealed class FloSyncServerPage : UserControl
{
    /// <summary>
    /// Frozen brushes are read-only, which lets these static instances be shared by every page.
    /// </summary>
    private static readonly Brush Head  = Frozen("#1E1E2E");
    private static readonly Brush Line  = Frozen("#3A3A5E");
    private static readonly Brush Ink   = Frozen("#FFFFFF");
    private static readonly Brush Grey  = Frozen("#9CA3AF");
    private static readonly Brush Green = Frozen("#34D399");
    private static readonly Brush Red   = Frozen("#F87171");
    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
    private readonly IFloSyncSignIn _signIn;
    private readonly FloSyncView _view;
    private readonly TextBlock _who = new() { Foreground = Ink, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Tag = "server-who" };
    private readonly TextBlock _sub = new() { Foreground = Grey, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
    /// <summary>
    /// Starts collapsed; ShowMessage makes it visible only for non-empty text.
    /// </summary>
    private readonly TextBlock _message = new()
    {
        FontSize = 12, Foreground = Red, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(18, 6, 18, 0), Visibility = Visibility.Collapsed,
        Tag = "server-message"
    };
    private readonly Button _change;
    private readonly Button _signOut;
    /// <summary>
    /// True only while SignInAsync is awaited; ChangeAsync returns early while it is set, and
    /// UpdateBar disables Change.
    /// </summary>
    private bool _busy;
    public FloSyncServerPage(IFloSyncPageSource source, IFloSyncSignIn signIn)
    {
        _signIn = signIn ?? throw new ArgumentNullException(nameof(signIn));
        _view = FloSyncView.ForServerWindow(source);
        // The view asks this delegate whether rows may be edited; an exception from the sign-in
        // service counts as false, so rows fall back to read only.
        _view.CanManageCheck = () => { try { return _signIn.CanManage; } catch { return false; } };
        _change = FloSyncView.DarkButton("Change", primary: true);
        _change.Tag = "server-change";
        _change.ToolTip = "Sign in as the company owner or an admin to change who gets which folders";
        // ChangeAsync catches the sign-in's exceptions itself, so this async handler should not
        // surface them to the dispatcher.
        _change.Click += async (_, _) => await ChangeAsync();
        _signOut = FloSyncView.DarkButton("Sign out");
        _signOut.Tag = "server-sign-out";
        _signOut.Click += (_, _) => SignOut();
        // Star width for the text and Auto for the buttons keeps the buttons at full size while
        // the name trims and the description wraps.
        var bar = new Grid { Margin = new Thickness(18, 12, 18, 12) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(_who);
        text.Children.Add(_sub);
        bar.Children.Add(text);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        actions.Children.Add(_change);
        actions.Children.Add(_signOut);
        Grid.SetColumn(actions, 1);
        bar.Children.Add(actions);
        var head = new StackPanel { Background = Head };
        head.Children.Add(bar);
        head.Children.Add(_message);
        head.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 6, 0, 0) });
        // The header is docked to the top, and the view, added last, fills the rest because
        // LastChildFill is set.
        var page = new DockPanel { Background = Head, LastChildFill = true };
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);
        page.Children.Add(_view);
        Content = page;
        _signIn.Changed += OnSignInChanged;
        // Unsubscribing on Unloaded stops the service from holding and calling a page that has
        // left the tree.
        Unloaded += (_, _) => _signIn.Changed -= OnSignInChanged;
        // Sets the header for the sign-in state the page starts with.
        UpdateBar();
    }
    /// <summary>The view underneath, exposed for preview and tests.</summary>
    internal FloSyncView View => _view;
    /// <summary>The signed-in line shown at the top of this page, exposed for tests.</summary>
    internal string WhoText => _who.Text;
    /// <summary>The message currently shown above the view, exposed for tests.</summary>
    internal string MessageText => _message.Visibility == Visibility.Visible ? _message.Text : "";
    /// <summary>
    /// Whether the Change button is showing, exposed for tests. It shows only while the
    /// reader is <em>not</em> an owner or an admin.
    /// </summary>
    internal bool ChangeVisible => _change.Visibility == Visibility.Visible;
    /// <summary>
    /// Whether the Sign out button is showing, exposed for tests. It shows only while the
    /// reader can make changes.
    /// </summary>
    internal bool SignOutVisible => _signOut.Visibility == Visibility.Visible;
    internal void ApplyForPreview(FloSyncSnapshot s, bool? computersOpen = false)
    {
        _view.ApplyForPreview(s, computersOpen);
    }
    private void OnSignInChanged(object sender, EventArgs e)
    {
        try
        {
            // Changed may be raised from a non-UI thread; BeginInvoke queues the redraw onto this
            // control's dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateBar();
                _view.RefreshNow();
            }));
        }
        catch
        {
        }
    }
    /// <summary>
    /// Derives the whole bar from CanManage. With CanManage true and SignedInText "x", the line
    /// reads "Signed in as x" in green, Change is collapsed and Sign out is shown. With false, it
    /// reads "Read only" in white and the buttons swap.
    /// </summary>
    private void UpdateBar()
    {
        bool canManage;
        try { canManage = _signIn.CanManage; } catch { canManage = false; }
        string who;
        try { who = _signIn.SignedInText ?? ""; } catch { who = ""; }
        _who.Text = canManage
            ? "Signed in as " + who
            : "Read only";
        _who.Foreground = canManage ? Green : Ink;
        _sub.Text = canManage
            ? "You can change who gets which folders. Every change is recorded in the change history. Sign out when you are done."
            : "Anyone can look. To change something, click Change and sign in as the company owner or an admin.";
        _change.Visibility = canManage ? Visibility.Collapsed : Visibility.Visible;
        _signOut.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        // Change stays visible but greyed while a sign-in is in flight.
        _change.IsEnabled = !_busy;
    }
    private void ShowMessage(string text)
    {
        _message.Text = text;
        _message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// The Change action. A reader who can already change anything simply gets the page
    /// re-rendered; anyone else is asked to sign in.
    /// </summary>
    internal async System.Threading.Tasks.Task ChangeAsync()
    {
        // Ignores re-entrant clicks while a sign-in dialog is still open.
        if (_busy) return;
        bool canManage;
        try { canManage = _signIn.CanManage; } catch { canManage = false; }
        // An existing manager skips the dialog; stale messages are cleared and the bar is redrawn.
        if (canManage)
        {
            ShowMessage("");
            UpdateBar();
            return;
        }
        // Set before the await so a click during the dialog hits the guard above.
        _busy = true;
        UpdateBar();
        try
        {
            var message = await _signIn.SignInAsync(Window.GetWindow(this));
            // A null result means no error text came back. CanManage is read again, because a
            // successful sign-in by someone who is not an owner or admin still leaves the page
            // read only.
            if (message is null)
            {
                canManage = false;
                try { canManage = _signIn.CanManage; } catch { }
                ShowMessage(canManage
                    ? ""
                    : "Only an admin or the owner can make changes.");
            }
            else
            {
                ShowMessage(message);
            }
        }
        catch (Exception ex)
        {
            ShowMessage("The sign-in could not be completed: " + ex.Message);
        }
        finally
        {
            _busy = false;
            UpdateBar();
            _view.RefreshNow();
        }
    }
    /// <summary>
    /// The Sign out action. Drops the sign-in session and renders again so the rows go back
    /// to read only and this button disappears.
    /// </summary>
    internal void SignOut()
    {
        // A failed sign-out is ignored; the redraw below then shows whatever CanManage now
        // reports.
        try { _signIn.SignOut(); } catch { }
        ShowMessage("");
        UpdateBar();
        _view.RefreshNow();
    }
}

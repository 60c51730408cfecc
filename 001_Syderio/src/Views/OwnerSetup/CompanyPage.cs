using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Services.OwnerSetup;

namespace Syderio.Views.OwnerSetup;

// The company page: the company name (with a Change button when the company settings can be
// opened), an optional company logo, and the company drive (made here when needed, which may
// need one restart). Nothing is written to SydeRio's data folder on this page.
internal sealed class CompanyPage : IOwnerSetupPage
{
    private readonly OwnerSetupContext _ctx;
    private readonly StackPanel _root;
    private readonly Image _logoImage = new() { Width = 64, Height = 64, Stretch = Stretch.Uniform };
    private readonly Border _logoFrame;
    private readonly Button _removeLogo;
    private readonly TextBlock _logoMessage = UiKit.Message();
    private readonly TextBlock _driveText = UiKit.Label("", 13);
    private readonly StackPanel _driveActions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ComboBox _letters = new() { Width = 70, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _createDrive;
    private readonly Button _restart;
    private readonly TextBlock _driveMessage = UiKit.Message();
    private readonly TextBlock _stepMessage = UiKit.Message();
    private byte[] _pendingLogo;
    private bool _removeLogoRequested;

    public CompanyPage(OwnerSetupContext ctx)
    {
        _ctx = ctx;
        _root = new StackPanel();
        _root.Children.Add(UiKit.Title("Your company"));

        // The name is shown as it is; when the company settings can be opened from here, a
        // Change button beside it opens them.
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        nameRow.Children.Add(UiKit.Label(ctx.CompanyName, 15, UiKit.Accent));
        if (ctx.OpenCompanySettings != null)
        {
            var change = UiKit.MakeButton("Change", (_, _) => ctx.OpenCompanySettings());
            change.Margin = new Thickness(10, 0, 0, 0);
            change.Background = Brushes.Transparent;
            change.Foreground = UiKit.Accent;
            nameRow.Children.Add(change);
        }
        _root.Children.Add(nameRow);

        _root.Children.Add(UiKit.Label("Company logo (optional)", 11, UiKit.Muted, bold: true, margin: new Thickness(0, 0, 0, 4)));
        _logoFrame = new Border
        {
            Background = UiKit.Card, CornerRadius = new CornerRadius(6), Width = 72, Height = 72,
            Padding = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left
        };
        _logoFrame.Child = _logoImage;
        var logoRow = new StackPanel { Orientation = Orientation.Horizontal };
        logoRow.Children.Add(_logoFrame);
        var logoButtons = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        logoButtons.Children.Add(UiKit.MakeButton("Choose logo", (_, _) => ChooseLogo()));
        _removeLogo = UiKit.MakeButton("Remove logo", (_, _) => RemoveLogo());
        _removeLogo.Margin = new Thickness(0, 6, 8, 0);
        logoButtons.Children.Add(_removeLogo);
        logoRow.Children.Add(logoButtons);
        _root.Children.Add(logoRow);
        _root.Children.Add(_logoMessage);
        // The logo shown at start comes from this computer's cache; TryLoad may give null, which
        // also disables Remove logo.
        ShowLogo(CompanyLogoCache.TryLoad(ctx.TenantId));

        _root.Children.Add(UiKit.Label("Your company drive", 11, UiKit.Muted, bold: true, margin: new Thickness(0, 18, 0, 4)));
        _root.Children.Add(_driveText);
        _letters.ToolTip = OwnerSetupText.DriveLetterLabel;
        _driveActions.Children.Add(_letters);
        _createDrive = UiKit.MakeButton("Create the drive", async (_, _) => await CreateDriveAsync());
        _driveActions.Children.Add(_createDrive);
        _restart = UiKit.MakeButton("Restart now", (_, _) => RestartNow(), primary: true);
        _restart.Visibility = Visibility.Collapsed;
        _driveActions.Children.Add(_restart);
        _root.Children.Add(_driveActions);
        _root.Children.Add(_driveMessage);
        _root.Children.Add(_stepMessage);
        RefreshDrive();
    }

    public OwnerSetupStep Step => OwnerSetupStep.Company;
    public UIElement View => _root;
    public string NextLabel => "Next";
    public string SecondaryLabel => null;
    public StepState ResultState => StepState.Done;
    public bool NextEnabled => true;

    public event Action Changed;

    // The picked logo's PNG bytes, not applied until Next; tests read them.
    internal byte[] PendingLogo => _pendingLogo;

    // The page's last message lines; tests read them.
    internal string DriveMessage => _driveMessage.Visibility == Visibility.Visible ? _driveMessage.Text : "";
    internal string StepMessage => _stepMessage.Visibility == Visibility.Visible ? _stepMessage.Text : "";
    internal string LogoMessage => _logoMessage.Visibility == Visibility.Visible ? _logoMessage.Text : "";
    internal string DriveText => _driveText.Text;
    internal bool RestartVisible => _restart.Visibility == Visibility.Visible;

    // Choose a new logo from disk; a non-image file is refused before anything uploads. The
    // dialog is injected, so tests can feed a file without one appearing on screen.
    internal void ChooseLogo()
    {
        var path = _ctx.PickImage();
        // A cancelled picker returns null or blank and leaves any pending logo and message as they
        // were.
        if (string.IsNullOrWhiteSpace(path)) return;
        UseLogoFile(path);
    }

    // Prepare a chosen image (resize, PNG) and show it; nothing uploads until Next.
    internal void UseLogoFile(string path)
    {
        var result = CompanyLogoImage.Prepare(path);
        // A null Png means the file was refused; the pending logo and preview keep their earlier
        // state.
        if (result.Png == null)
        {
            UiKit.Show(_logoMessage, result.Error
                ?? "That file is not a picture Syderio can read. Please choose a PNG, JPG or BMP file.");
            return;
        }
        _pendingLogo = result.Png;
        // Choosing a new logo cancels an earlier queued removal, so only the last choice applies
        // on Next.
        _removeLogoRequested = false;
        UiKit.Show(_logoMessage, "");
        ShowLogo(result.Png);
    }

    // Queue removal until Next, so Cancel leaves the saved logo untouched.
    internal void RemoveLogo()
    {
        // Dropping the pending bytes makes Next take the removal branch rather than upload a logo.
        _pendingLogo = null;
        _removeLogoRequested = true;
        UiKit.Show(_logoMessage, "");
        ShowLogo(null);
    }

    private void ShowLogo(byte[] png)
    {
        _logoImage.Source = CompanyLogoImage.ToImage(png);
        // Remove logo is usable only while a picture is shown.
        _removeLogo.IsEnabled = png != null;
    }

    // Reflect the drive checker's state: the ready line with the actions hidden, or the
    // drive letter choice and a Create button when there is no drive here.
    private DriveState RefreshDrive()
    {
        // Current never throws out of here; a failed check reads as no drive, so the Create
        // controls appear instead of an error.
        var state = SafeCurrent();
        if (state.Exists)
        {
            _driveText.Text = OwnerSetupText.DriveReady(state.Letter);
            _driveActions.Visibility = Visibility.Collapsed;
        }
        else
        {
            _driveText.Text = "There is no company drive on this computer yet.";
            // The offered letters are reread on every refresh, so a letter taken since the last
            // check drops out.
            _letters.Items.Clear();
            foreach (var letter in SafeLetters()) _letters.Items.Add(letter);
            if (_letters.Items.Count > 0) _letters.SelectedIndex = 0;
            // With no letters offered the box is hidden but Create stays; EnsureAsync then
            // receives '\0'.
            _letters.Visibility = _letters.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _driveActions.Visibility = Visibility.Visible;
        }
        return state;
    }

    private DriveState SafeCurrent()
    {
        try { return _ctx.Drive.Current(); }
        catch { return new DriveState(null, false, false, false); }
    }

    private IReadOnlyList<char> SafeLetters()
    {
        try { return _ctx.Drive.OfferedLetters(); }
        catch { return Array.Empty<char>(); }
    }

    internal async Task CreateDriveAsync()
    {
        // Disabled while running so a second click cannot start another drive creation; finally
        // turns it back on whatever happens.
        _createDrive.IsEnabled = false;
        UiKit.Show(_driveMessage, "");
        try
        {
            // No selection, or an empty list, passes '\0' as the letter.
            var letter = _letters.SelectedItem is char chosen ? chosen : '\0';
            // Progress created on the UI thread posts each report back to it, so the message can
            // be set from the callback.
            var progress = new Progress<string>(text => UiKit.Show(_driveMessage, text));
            var result = await _ctx.Drive.EnsureAsync(letter, progress, CancellationToken.None);
            switch (result.Outcome)
            {
                case DriveSetupOutcome.Ready:
                    RefreshDrive();
                    UiKit.Show(_driveMessage, "");
                    break;
                case DriveSetupOutcome.NeedsRestart:
                    // Done here so a later Back keeps the drive step.
                    _ctx.Progress.Mark(OwnerSetupStep.Company, StepState.Done);
                    // Later is cleared so the restarted run resumes the setup rather than treating
                    // it as put off.
                    _ctx.Progress.Later = false;
                    UiKit.Show(_driveMessage, "The drive is made. SydeRio has to start again once to use it. The setup carries on after that.");
                    // Restart now is shown only when the host gave a way to restart; otherwise the
                    // message alone asks for it.
                    _restart.Visibility = _ctx.RequestRestart != null ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case DriveSetupOutcome.NeedsAdmin:
                    UiKit.Show(_driveMessage, "Windows needs an administrator to make the drive. Please try again and allow it.");
                    break;
                case DriveSetupOutcome.Declined:
                    UiKit.Show(_driveMessage, "The drive was not made.");
                    break;
                default:
                    UiKit.Show(_driveMessage, string.IsNullOrWhiteSpace(result.Message) ? "The drive could not be made." : result.Message);
                    break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn($"[OwnerSetup] The drive step failed ({ex.GetType().Name}).");
            UiKit.Show(_driveMessage, "The drive could not be made.");
        }
        finally
        {
            _createDrive.IsEnabled = true;
            // Raised on every outcome, including failure, so the wizard rechecks this page after
            // the drive state may have moved.
            Changed?.Invoke();
        }
    }

    internal event Action RestartRequested;

    internal void RestartNow()
    {
        // Listeners hear the request first, then the host restart, which may be null and is then
        // skipped.
        RestartRequested?.Invoke();
        _ctx.RequestRestart?.Invoke();
    }

    // Next asks for the drive only when a step of the plan needs the data folder, then
    // applies a pending logo change (cached here first, then saved to the cloud).
    public async Task<bool> NextAsync()
    {
        UiKit.Show(_stepMessage, "");
        // The drive is demanded only when some step of the plan needs the data folder; otherwise
        // Next passes with no drive.
        if (System.Linq.Enumerable.Any(OwnerSetupPlan.StepsFor(_ctx.Plan), OwnerSetupPlan.NeedsDataFolder)
            && RefreshDrive().Exists != true)
        {
            UiKit.Show(_stepMessage, "Please finish this step first, or choose Carry on later.");
            return false;
        }
        if (_pendingLogo != null)
        {
            // The local cache first, so the logo survives without the cloud.
            CompanyLogoCache.Save(_ctx.TenantId, _pendingLogo);
            // With no cloud store the save counts as done, so only a failed upload shows the
            // message.
            var cloudOk = _ctx.LogoCloud == null || await _ctx.LogoCloud.SaveAsync(_ctx.TenantId, _pendingLogo);
            if (!cloudOk)
                UiKit.Show(_logoMessage, "The logo is kept on this computer for now. It could not be saved to your company yet, so run the setup again later.");
            // Pending bytes are cleared even after a failed upload; the message tells the owner to
            // run the setup again.
            _pendingLogo = null;
        }
        else if (_removeLogoRequested)
        {
            CompanyLogoCache.Remove(_ctx.TenantId);
            // The outcome of the cloud removal is not checked; the local copy is already gone
            // either way.
            if (_ctx.LogoCloud != null) await _ctx.LogoCloud.RemoveAsync(_ctx.TenantId);
            _removeLogoRequested = false;
        }
        return true;
    }

    /// <summary>
    /// This page has no secondary action, so the call never moves on.
    /// </summary>
    public Task<bool> SecondaryAsync() => Task.FromResult(false);
}

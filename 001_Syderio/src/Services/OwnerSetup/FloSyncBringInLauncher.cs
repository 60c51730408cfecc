using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using BringIn = Syderio.Modules.FloSync.Services;

namespace Syderio.Services.OwnerSetup;

/// <summary>
/// Whether the Bring-a-folder-in wizard was opened, and a note for the user when it was not.
/// </summary>
public sealed record BringInLaunchResult(bool Opened, string? Note);

/// <summary>
/// Opens FloSync's Bring-a-folder-in wizard from the setup.
///
/// The wizard is wired straight to FloSync's own bring-in service. The service is read when the
/// wizard opens rather than captured at construction, so FloSync may start after this object is built.
/// </summary>
public sealed class FloSyncBringInLauncher : IBringInLauncher
{
    private readonly Func<Syderio.Modules.FloSync.Services.FloSyncService?> _service;
    private readonly Func<Window?> _owner;

    public FloSyncBringInLauncher(Func<Syderio.Modules.FloSync.Services.FloSyncService?> service, Func<Window?> owner)
    {
        _service = service;
        _owner = owner;
    }

    public Task<BringInLaunchResult> OpenAsync(string folder)
    {
        try
        {
            // The service is fetched on every open, so a FloSync that started after construction
            // is still found.
            var svc = _service();
            if (svc is null)
            {
                Syderio.Helpers.Logger.Info("[OwnerSetup] Follow-up. The Bring a folder in wizard was not opened from the setup because FloSync is not running on this PC.");
                return Task.FromResult(new BringInLaunchResult(false,
                    "To move a folder into the drive, open FloDrive in the left menu and choose Add folder."));
            }
            // A blank folder passes null, so the wizard opens with no source folder chosen.
            var model = svc.NewBringInWizard(isOwner: true, droppedPath: string.IsNullOrWhiteSpace(folder) ? null : folder);
            var hooks = new Syderio.Modules.FloSync.Views.FloSyncBringInHooks
            {
                Run = (req, progress, ct) => svc.BringInAsync(req, isOwner: true, progress: progress, ct: ct),
                Resume = (id, progress, ct) => svc.ResumeBringInAsync(id, isOwner: true, progress: progress, ct: ct),
                Undo = id => svc.CancelBringIn(id, isOwner: true),
                PickFolder = PickFolder,
            };
            var wizard = new Syderio.Modules.FloSync.Views.FloSyncBringInView(model, hooks);
            var window = new Window
            {
                Title = "Bring a folder into FloSync",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E)),
                Content = wizard,
            };
            // A hidden owner is skipped, so CenterOwner has nothing to centre on in that case.
            if (_owner() is Window o && o.IsVisible) window.Owner = o;

            // Exceptions from Close are swallowed, and the Closing handler below may cancel it
            // while the wizard is busy.
            wizard.CloseRequested += () => { try { window.Close(); } catch { } };
            // Closing is blocked while a bring-in is running, so the user cannot dismiss the
            // window in the middle of a move.
            window.Closing += (_, e) => { if (wizard.Busy) e.Cancel = true; };

            // ShowDialog returns when the window closes, so the task completes only after the wizard is done.
            window.ShowDialog();
            // Opened is true once the dialog has been shown, whatever the user did inside the
            // wizard.
            return Task.FromResult(new BringInLaunchResult(true, null));
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged here, not its message.
            Syderio.Helpers.Logger.Warn($"[OwnerSetup] Follow-up. The Bring a folder in wizard could not be opened from the setup ({ex.GetType().Name}).");
            return Task.FromResult(new BringInLaunchResult(false,
                "To move a folder into the drive, open FloDrive in the left menu and choose Add folder."));
        }
    }

    private static string? PickFolder()
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Choose the folder to bring into FloSync.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
        };
        var result = dialog.ShowDialog();
        // Cancel or any result other than OK gives null.
        return result == Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }
}

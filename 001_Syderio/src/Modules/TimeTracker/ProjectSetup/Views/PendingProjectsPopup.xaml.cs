/*
 * Walks the user through project setup requests held in the caller's list, one selected request at
 * a time. Selection fills the detail text and enables the Outlook change button only when both
 * Outlook folder names are set. Accept runs a fixed chain: path policy, a shared-data reload with
 * a timesheet visibility check, Outlook folder resolution over COM, saving the local path, email
 * source and folder mapping, a cache rebuild, local verification, a second visibility check and
 * central confirmation. Any exception stops the chain and is reported as a failure. Decline and
 * Later go through the notifier and drop the request, and the window closes once the list is
 * empty.
 */
using Syderio.Modules.EmailArchive.Services;
using Syderio.Modules.TimeTracker.ProjectSetup.Models;
using Syderio.Modules.TimeTracker.ProjectSetup.Services;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.EmailArchive.Views;
using Syderio.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syderio.Modules.TimeTracker.ProjectSetup.Views;

/// <summary>
/// Popup listing projects that still need setup on this computer. On Accept it saves the
/// local project folder and, when requested, the Outlook folder link, verifies both, and
/// confirms the request centrally. Later snoozes a request; Decline records the refusal.
/// </summary>
public partial class PendingProjectsPopup : Window
{
    /// <summary>
    /// Class id passed to GetActiveObject in ConnectOutlook to attach to an instance that is
    /// already running.
    /// </summary>
    private static readonly Guid OutlookClsid = new("0006F03A-0000-0000-C000-000000000046");
    /// <summary>
    /// Value handed to GetDefaultFolder; the folder it returns is where the parent and child
    /// project folders are looked up or created.
    /// </summary>
    private const int olFolderInbox = 6;
    private readonly ProjectNotifier _notifier;
    private readonly SyderioDatabase _db;
    private readonly TimesheetSync _sync;
    /// <summary>
    /// Holds the caller's list object itself, so removals made by RemoveFromList are visible to the
    /// caller too.
    /// </summary>
    private readonly List<PendingProject> _pending;
    /// <summary>
    /// Set lazily by ConnectOutlook and reused across later accepts; it is released only in
    /// OnClosed.
    /// </summary>
    private dynamic? _outlookApp;

    public PendingProjectsPopup(ProjectNotifier notifier, SyderioDatabase db,
        TimesheetSync sync, List<PendingProject> pending)
    {
        InitializeComponent();
        _notifier = notifier;
        _db = db;
        _sync = sync;
        _pending = pending;
        lstProjects.ItemsSource = _pending;
        txtSubtitle.Text = $"{_pending.Count} project(s) need setup on this computer.";
        // Preselects the first request, because Accept, Decline and Later act only on SelectedItem
        // and do nothing without a selection.
        if (_pending.Count > 0) lstProjects.SelectedIndex = 0;
    }

    private void LstProjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (lstProjects.SelectedItem is not PendingProject p) return;
        // Outlook counts as requested only when both names are non-blank; Accept and both finally
        // blocks use the same test.
        var outlookEnabled = !string.IsNullOrWhiteSpace(p.OutlookParentFolder) &&
                             !string.IsNullOrWhiteSpace(p.OutlookChildFolder);
        btnChangeOutlook.IsEnabled = outlookEnabled;
        txtDetail.Text =
            $"Inherited Q project folder: {DisplayProjectPath(p)}\n" +
            (string.IsNullOrWhiteSpace(p.TemplateIdentity) ? "" : $"Filing template: {p.TemplateIdentity}\n") +
            (outlookEnabled
                ? $"Outlook: {p.OutlookFolderPathOverride ?? $"Inbox / {p.OutlookParentFolder} / {p.OutlookChildFolder}"}"
                : "Outlook: no email folder requested");
    }

    private async void BtnAccept_Click(object sender, RoutedEventArgs e)
    {
        if (lstProjects.SelectedItem is not PendingProject p) return;
        // All buttons stay disabled across the awaits below so a second click cannot start an
        // overlapping action; the finally block turns them back on.
        btnAccept.IsEnabled = false; btnLater.IsEnabled = false;
        btnDecline.IsEnabled = false; btnChangeOutlook.IsEnabled = false;
        try
        {
            // Without both ids the request cannot be confirmed centrally, so it is refused before
            // anything is written.
            if (p.ProjectId == Guid.Empty || p.RequestId == Guid.Empty)
                throw new InvalidOperationException(
                    "This is an old notice without an exact central identity. Open Projects and use Set up email link for this project.");
            var app = Application.Current as App ?? throw new InvalidOperationException("Syderio is not ready.");
            var templates = app.FolderTemplates ?? throw new InvalidOperationException("Project folder setup is not ready.");
            // A stored relative path takes priority; otherwise the path is derived from the full
            // project name.
            var localRoot = string.IsNullOrWhiteSpace(p.ProjectRelativePath)
                ? ProjectSetupPolicy.CanonicalProjectPath(p.FullProjectName)
                : ProjectSetupPolicy.ProjectPathFromRelative(p.ProjectRelativePath);
            if (!ProjectSetupPolicy.IsCanonicalProjectPath(p.FullProjectName, localRoot,
                    true, out var pathExplanation))
                throw new InvalidOperationException(pathExplanation);
            // The reload comes before the visibility check so it judges current lists; if either
            // load flag is false, the request stays open.
            _sync.ReloadSharedData(null);
            if (!_sync.SharedDataLoadSucceeded || !_sync.AssignmentsLoadSucceeded)
                throw new InvalidOperationException(
                    "The current shared project and timesheet assignment lists are not available yet. Syderio will keep this setup request open and try again after FloDrive finishes syncing.");
            if (!ProjectSetupPolicy.TimesheetVisibilityIsVerified(
                    p.FullProjectName, _sync.GetSharedProjects(), _sync.GetAssignedProjects(), out var visibilityExplanation))
                throw new InvalidOperationException(visibilityExplanation);

            // Resolve or verify the configured Outlook folder before filing anything.
            string? outlookPath = null;
            var outlookRequired = !string.IsNullOrWhiteSpace(p.OutlookParentFolder) &&
                                  !string.IsNullOrWhiteSpace(p.OutlookChildFolder);
            if (outlookRequired)
            {
                // A picked override is used as it is, and Outlook is not contacted at all.
                outlookPath = p.OutlookFolderPathOverride;
                if (string.IsNullOrWhiteSpace(outlookPath))
                {
                    ConnectOutlook();
                    dynamic session = _outlookApp!.GetNamespace("MAPI");
                    dynamic store = session.GetDefaultFolder(olFolderInbox);
                    // Missing folders are created here, before any local save, and later failures
                    // do not remove them.
                    dynamic parent = FindOrCreateSubfolder(store, p.OutlookParentFolder!);
                    dynamic child = FindOrCreateSubfolder(parent, p.OutlookChildFolder!);
                    outlookPath = (string)child.FolderPath;
                    // Only the folder and session objects are released; _outlookApp is kept for
                    // later accepts.
                    Marshal.ReleaseComObject(child);
                    Marshal.ReleaseComObject(parent);
                    Marshal.ReleaseComObject(store);
                    Marshal.ReleaseComObject(session);
                }
            }
            // A false return aborts before any email setting is saved.
            if (!await templates.SetMyProjectPathAsync(p.ProjectId, localRoot))
                throw new InvalidOperationException("Syderio could not save the Q project folder on this computer.");
            if (outlookRequired)
            {
                // The email relative path is required only when an Outlook folder is requested.
                if (!ProjectSetupPolicy.IsSafeRelativePath(p.EmailRelativePath))
                    throw new InvalidOperationException("The project email folder instruction is missing or unsafe.");
                _db.SetLocalEmailSource(p.ProjectId, outlookPath!);
                // For example, root Q:\Proj with "Email/In" gives Q:\Proj\Email\In; GetFullPath
                // collapses ".." segments, so the containment test below sees the real target.
                var emailRootCandidate = Path.GetFullPath(Path.Combine(localRoot,
                    p.EmailRelativePath!.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator keeps a sibling such as Q:\Proj2\Email from passing a
                // prefix test against Q:\Proj.
                var containedProjectRoot = localRoot.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                if (!emailRootCandidate.StartsWith(containedProjectRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The project email folder escapes the Q project folder.");
                // The folder must already exist, since nothing here creates it.
                if (!Directory.Exists(emailRootCandidate))
                    throw new InvalidOperationException(
                        $"The project email folder is not available yet at {emailRootCandidate}.");
            }
            if (outlookRequired)
            {
                if (app.Supabase is null || app.ProjectNameLookup is null)
                    throw new InvalidOperationException("The email setup service is not ready.");
                // The rebuild runs after the email source is saved, so that source is already
                // stored when the cache is rebuilt.
                await EmailArchiveCacheRebuilder.RebuildAsync(_db, app.Supabase, templates,
                    app.ProjectNameLookup, null, TenantContext.Require(), null);
                // This is built the same way as emailRootCandidate, so it is the same full path
                // that passed the containment and existence checks.
                var localEmailRoot = Path.GetFullPath(Path.Combine(localRoot,
                    p.EmailRelativePath!.Replace('/', Path.DirectorySeparatorChar)));
                // Keep the low-level examiner mapping as compatibility data only; the
                // project-specific source mapping just saved is the current authority.
                _db.SaveFolderMapping(new FolderMapping
                {
                    OutlookPath = outlookPath!, OutlookName = p.OutlookChildFolder!,
                    DiskPath = localEmailRoot
                });
                // Reads the mapping back and compares full paths case-insensitively, so a write
                // that did not take effect stops the accept.
                var verifiedMapping = _db.GetFolderMapping(outlookPath!);
                if (verifiedMapping is null || string.IsNullOrWhiteSpace(verifiedMapping.DiskPath) ||
                    !string.Equals(Path.GetFullPath(verifiedMapping.DiskPath), localEmailRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Syderio could not verify the Outlook-to-project email link on this computer.");
            }
            // The check uses snapshots of the saved project paths and email sources; outlookPath
            // is null when no Outlook folder was requested.
            if (!ProjectSetupPolicy.LocalSetupIsVerified(
                    p.ProjectId, p.FullProjectName, localRoot, outlookPath,
                    templates.GetMyProjectPathsSnapshot(), _db.GetLocalEmailSources(),
                    out var localVerificationExplanation))
                throw new InvalidOperationException(localVerificationExplanation);
            // Reload the shared data and recheck that the timesheet still shows the project.
            _sync.ReloadSharedData(null);
            if (!_sync.SharedDataLoadSucceeded || !_sync.AssignmentsLoadSucceeded)
                throw new InvalidOperationException(
                    "The current shared project and timesheet assignment lists could not be rechecked. The request remains open.");
            if (!ProjectSetupPolicy.TimesheetVisibilityIsVerified(
                    p.FullProjectName, _sync.GetSharedProjects(), _sync.GetAssignedProjects(), out visibilityExplanation))
                throw new InvalidOperationException(visibilityExplanation);
            // Central confirmation comes last, so a request is marked complete only after every
            // local step and recheck has passed.
            if (!await _notifier.CompleteAsync(p, Environment.MachineName))
                throw new InvalidOperationException(
                    "The local setup was saved, but the central request could not be confirmed. Syderio will ask again so nothing is missed.");

            MessageBox.Show($"Project setup complete on this PC:\n{localRoot}\n\n" +
                            (outlookRequired ? $"Outlook: {outlookPath}" : "No Outlook folder was requested for this project."),
                            "Project setup complete", MessageBoxButton.OK, MessageBoxImage.Information);
            // This runs only on success and may close the window when no requests remain.
            RemoveFromList(p);
        }
        catch (Exception ex)
        {
            // Recording the failure is best effort; its own exception is swallowed so the error
            // message is still shown.
            try { await _notifier.RecordFailureAsync(p, ex.Message); } catch { }
            MessageBox.Show($"Project setup is not complete:\n{ex.Message}\n\nNothing was marked complete. Fix the problem and try again.",
                "Project setup needs attention", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnAccept.IsEnabled = true; btnLater.IsEnabled = true;
            btnDecline.IsEnabled = true;
            // Recomputed from the current selection, because RemoveFromList may have changed which
            // request is selected.
            btnChangeOutlook.IsEnabled = lstProjects.SelectedItem is PendingProject selected &&
                !string.IsNullOrWhiteSpace(selected.OutlookParentFolder) &&
                !string.IsNullOrWhiteSpace(selected.OutlookChildFolder);
        }
    }

    /// <summary>
    /// Records this computer's decline centrally and removes the request from the list.
    /// Returns false when the decline was not confirmed.
    /// </summary>
    internal async Task<bool> DeclineAsync(PendingProject request)
    {
        // A false result leaves the list unchanged, so the request is still offered.
        if (!await _notifier.DeclineAsync(request, Environment.MachineName)) return false;
        RemoveFromList(request);
        return true;
    }

    private async void BtnDecline_Click(object sender, RoutedEventArgs e)
    {
        if (lstProjects.SelectedItem is not PendingProject p) return;
        btnAccept.IsEnabled = false; btnLater.IsEnabled = false;
        btnDecline.IsEnabled = false; btnChangeOutlook.IsEnabled = false;
        try
        {
            // A false result is turned into an exception so that one catch block reports both
            // kinds of failure.
            if (!await DeclineAsync(p))
                throw new InvalidOperationException("The central project list did not confirm the choice. Check that you are signed in and online.");
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"[ProjectSetup] decline failed: {ex.Message}");
            MessageBox.Show(this, $"Your choice was not saved.\n{ex.Message}\n\nNothing was changed. This project will be offered again until you try again and it is saved.",
                "Project setup needs attention", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btnAccept.IsEnabled = true; btnLater.IsEnabled = true;
            btnDecline.IsEnabled = true;
            btnChangeOutlook.IsEnabled = lstProjects.SelectedItem is PendingProject selected &&
                !string.IsNullOrWhiteSpace(selected.OutlookParentFolder) &&
                !string.IsNullOrWhiteSpace(selected.OutlookChildFolder);
        }
    }

    private void BtnChangeOutlook_Click(object sender, RoutedEventArgs e)
    {
        if (lstProjects.SelectedItem is not PendingProject p) return;
        // Any answer other than Yes cancels without opening Outlook.
        if (MessageBox.Show(this, "This is not the normal project filing structure. Personnel are discouraged from " +
                "changing the Outlook folder. Are you sure?",
                "Change Outlook folder", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // The archiver is disposed when the try block ends, after the picker dialog has
            // closed.
            using var archiver = new OutlookArchiver(_db);
            archiver.Connect(1, false);
            var picker = new OutlookFolderPickerDialog(archiver, p.OutlookFolderPathOverride) { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedOutlookPath))
            {
                // The override is stored on the request itself; Accept then uses it instead of
                // finding or creating folders.
                p.OutlookFolderPathOverride = picker.SelectedOutlookPath;
                // Calls the handler directly to refresh the detail text; the null arguments are
                // not read, because the handler uses only SelectedItem.
                LstProjects_SelectionChanged(lstProjects, null!);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't open the Outlook folder list:\n{ex.Message}", "Outlook",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        if (lstProjects.SelectedItem is PendingProject p)
        {
            // Snoozes for one hour. A failure is only logged, and the request still leaves this
            // popup.
            try { await _notifier.SnoozeAsync(p, DateTimeOffset.UtcNow.AddHours(1)); }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[ProjectSetup] snooze failed: {ex.Message}"); }
            RemoveFromList(p);
        }

        if (_pending.Count == 0) Close();
    }

    private void RemoveFromList(PendingProject project)
    {
        _pending.Remove(project);
        // List<T> raises no change notifications, so the source is cleared and set again to make
        // the list box show the removal.
        lstProjects.ItemsSource = null;
        lstProjects.ItemsSource = _pending;
        if (_pending.Count == 0) Close();
        else
        {
            // Selects the first remaining request so the buttons keep a target.
            lstProjects.SelectedIndex = 0;
            txtSubtitle.Text = $"{_pending.Count} project(s) still need setup.";
        }
    }

    private void ConnectOutlook()
    {
        if (_outlookApp != null) return;
        // Attaches to a running instance first; any failure, such as none running, falls through
        // to starting a new one.
        try { GetActiveObject(OutlookClsid, IntPtr.Zero, out var running); _outlookApp = running; return; }
        catch { }
        // GetTypeFromProgID returns null when the ProgID is not registered, and that case is
        // reported as Outlook missing.
        var type = Type.GetTypeFromProgID("Outlook.Application") ?? throw new InvalidOperationException("Outlook is not installed.");
        _outlookApp = Activator.CreateInstance(type);
    }

    private static string DisplayProjectPath(PendingProject project)
    {
        // Catches path policy exceptions so the detail pane shows a placeholder instead of
        // throwing from the selection handler.
        try { return string.IsNullOrWhiteSpace(project.ProjectRelativePath)
            ? ProjectSetupPolicy.CanonicalProjectPath(project.FullProjectName)
            : ProjectSetupPolicy.ProjectPathFromRelative(project.ProjectRelativePath); }
        catch { return "Invalid project path"; }
    }

    /// <summary>
    /// Scans the direct children by case-insensitive name and returns the match, or adds a new
    /// folder; the caller must release the returned object.
    /// </summary>
    private static object FindOrCreateSubfolder(object parentFolder, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("The Outlook project folder name is missing.");
        dynamic folders = ((dynamic)parentFolder).Folders;
        var count = (int)folders.Count;
        // COM collection indexes start at 1, so the loop runs from 1 to Count inclusive.
        for (var i = 1; i <= count; i++)
        {
            dynamic candidate = folders[i];
            if (string.Equals((string)candidate.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                Marshal.ReleaseComObject(folders);
                return candidate;
            }
            // Each folder that does not match is released right away; only the match is returned.
            Marshal.ReleaseComObject(candidate);
        }
        Marshal.ReleaseComObject(folders);
        // Folders is fetched again because the earlier reference was just released.
        return ((dynamic)parentFolder).Folders.Add(name);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_outlookApp != null)
        {
            // Errors are ignored so the window still finishes closing.
            try { Marshal.ReleaseComObject(_outlookApp); } catch { }
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, which ConnectOutlook catches
    /// to fall back to creating an instance.
    /// </summary>
    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject([MarshalAs(UnmanagedType.LPStruct)] Guid clsid,
        IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object obj);
}

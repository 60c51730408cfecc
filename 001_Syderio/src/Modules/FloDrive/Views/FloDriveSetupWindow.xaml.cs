/*
 * Runs a WPF setup window that connects this PC to a shared drive. It loads saved settings into
 * the controls and checks the drive mapping, the sync app and a local test folder. It also keeps a
 * list of shared-folder records that come from the company folder list or from offline text files.
 * Those records live in observable collections bound to the grids. Each change to the backing
 * folder or drive letter recomputes every record's local save path, and saves write the records
 * back as JSON. Most handlers end by refreshing the status panels, the wizard text and the
 * checklist, so the screen matches the current disk and process state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;
using Microsoft.Win32;
using System.Text.Json;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfColor = System.Windows.Media.Color;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfClipboard = System.Windows.Clipboard;
using SyderioSupabaseClient = Syderio.Services.SupabaseClient;

namespace Syderio.Modules.FloDrive.Views;

public partial class FloDriveSetupWindow : Window
{
    /// <summary>
    /// Names under which values are read and written through the settings store's GetSetting and
    /// SetSetting. These strings are the stored key names, so renaming one makes values saved under
    /// the old name unreachable.
    /// </summary>
    private const string SetupRoleKey = "FloDrive.SetupRole";
    /// <summary>
    /// The two role values. IsStorageHubSetup and IsSavedStorageHubRole compare them ignoring case.
    /// </summary>
    private const string UserNodeRole = "UserNode";
    private const string StorageHubRole = "StorageHub";
    /// <summary>
    /// Page name that the folders button assigns to _activePage.
    /// </summary>
    private const string FoldersPage = "Folders";
    /// <summary>
    /// Hub storage mode key and its two saved values. LoadSettings maps the cloud-backed value to
    /// combo index 1 and anything else, including a missing setting, to index 0.
    /// </summary>
    private const string HubStorageModeKey = "FloDrive.HubStorageMode";
    private const string NormalHubMode = "NormalHub";
    private const string CloudBackedHubMode = "CloudBackedHub";
    private const string DriveLetterKey = "FloDrive.DriveLetter";
    private const string StorageHubKey = "FloDrive.StorageHubPath";
    private const string BackupTargetKey = "FloDrive.BackupTargetPath";
    private const string BackingFolderKey = "FloDrive.LocalBackingPath";
    private const string ProofSourceKey = "FloDrive.Proof.SourcePath";
    private const string ProofLocalKey = "FloDrive.Proof.LocalPath";
    private const string ResilioInstallerKey = "FloDrive.ResilioInstallerPath";
    private const string ResilioShareLinkKey = "FloDrive.ResilioShareLink";
    private const string ConnectionPacksKey = "FloDrive.ConnectionPacksJson";
    private const string LastPackFolderKey = "FloDrive.LastConnectionPackFolder";
    /// <summary>
    /// Defaults used when no setting exists. The backing default is also the fallback whenever the
    /// typed backing folder is blank or looks like a cloud sync path.
    /// </summary>
    private const string DefaultBackingFolder = @"C:\Prilebex";
    /// <summary>
    /// Default server test folder. Besides filling the proof field, it is a starting directory for
    /// file dialogs and a search root for offline setup files.
    /// </summary>
    private const string DefaultProofSource = @"\\fileserver.example\d\Test\FloDrive_Test";
    private const string DefaultProofLocal = @"C:\Prilebex\FloDrive_Test";
    /// <summary>
    /// Installer file name suggested in the browse dialog and passed to the installer candidate
    /// lookup.
    /// </summary>
    private const string ResilioInstallerFileName = "Resilio-Sync_x64.exe";
    /// <summary>
    /// Fixed name of the offline setup file. FindDefaultResilioConnectionPackPath searches for it,
    /// and EnumerateConnectionPackFiles adds it alongside the pattern matches.
    /// </summary>
    private const string ResilioConnectionPackFileName = "FloDrive-Resilio-Link.txt";
    /// <summary>
    /// Settings store: read when the window loads and written by the save, install and setup-file
    /// handlers.
    /// </summary>
    private readonly SyderioDatabase _db;
    /// <summary>
    /// Service that loads the company's shared-folder list for LoadSharedFoldersFromCloudAsync.
    /// </summary>
    private readonly FloDriveFolderRegistryService _folderRegistry;

    /// <summary>
    /// Each collection is bound as a grid ItemsSource in the constructor, so adds and removes show
    /// up at once. After editing rows in place, the code calls Items.Refresh.
    /// </summary>
    private readonly ObservableCollection<FloDriveGateRow> _gateRows = new();
    private readonly ObservableCollection<FloDriveFolderDraft> _folderDraftRows = new();
    private readonly ObservableCollection<FloDriveConnectionPackRow> _connectionPackRows = new();
    private readonly ObservableCollection<FloDriveStuckLockRow> _stuckLockRows = new();
    /// <summary>
    /// Current role and page. Both start at the local values, and ApplySetupPage sets them back to
    /// those values on every call.
    /// </summary>
    private string _setupRole = UserNodeRole;
    private string _activePage = UserNodeRole;

    /// <summary>
    /// Staff setup now recommends the branded Flo (VHDX) drive. Legacy same-host sites can still run
    /// the old SUBST + WinFsp route, so the old chooser options are no longer the wizard surface.
    /// </summary>
    private const string MountModeKey = "FloDrive.MountMode";

    /// <summary>Optional explicit Flo VHDX path. When unset, the default next to LocalBackingPath is used.</summary>
    private const string VhdxPathKey = "FloDrive.VhdxPath";

    /// <summary>
    /// Wires the grids and combos to their sources and defers loading until the window's Loaded
    /// event.
    /// </summary>
    public FloDriveSetupWindow(SyderioDatabase db)
    {
        InitializeComponent();
        _db = db;
        // The registry receives a function rather than a client, so the app's Supabase client is
        // looked up each time it is needed. When the current application is not App, the function
        // yields null.
        _folderRegistry = new FloDriveFolderRegistryService(() => (Application.Current as App)?.Supabase);
        // Fills the letter combo with "X:" strings built from the candidate letters.
        // SelectedLetter later reduces the chosen text back to one upper-case letter.
        CmbDriveLetter.ItemsSource = FloDriveDriveInspector.CandidateLetters.Select(c => $"{c}:").ToList();
        GridGates.ItemsSource = _gateRows;
        GridFolderDrafts.ItemsSource = _folderDraftRows;
        GridConnectionPacks.ItemsSource = _connectionPackRows;
        GridStuckLocks.ItemsSource = _stuckLockRows;
        // Labels for the access preset combo. LoadSettings and ClearFolderDraftForm select index
        // 0, "Private".
        CmbFolderAccess.ItemsSource = new[] { "Private", "All", "Admin", "Finance", "Technical", "Project Team", "Named users later" };
        // Settings load waits for Loaded so every named control exists. The company list then
        // loads with no status message, and its result overwrites the checklist and wizard text
        // that LoadSettings has just set.
        Loaded += async (_, _) =>
        {
            LoadSettings();
            await LoadSharedFoldersFromCloudAsync(showStatus: false);
        };
    }

    /// <summary>
    /// Fills each field from saved settings or defaults, then rebuilds the rows and runs every
    /// status check. Order matters: the rows must exist before LoadGateRows and
    /// RefreshWizardStatuses count them, and the backing folder text must be set before the mapping
    /// and VHDX-path checks read it.
    /// </summary>
    private void LoadSettings()
    {
        // Uses the saved letter, otherwise the company drive letter. For example, a saved "q"
        // normalises to 'Q' and selects the item "Q:".
        var driveLetter = _db.GetSetting(DriveLetterKey) ?? CompanyDrive.Current.Letter.ToString();
        var letter = NormaliseLetter(driveLetter);
        CmbDriveLetter.SelectedItem = $"{letter}:";
        // Local setup always connects this PC. Hub/backup settings live on the server tool.
        _setupRole = UserNodeRole;
        // Index 1 is cloud-backed mode. IsCloudBackedHubSetup reads the same index, so the combo
        // order must match these two values.
        CmbHubStorageMode.SelectedIndex = IsSavedCloudBackedHubMode() ? 1 : 0;
        TxtStorageHub.Text = _db.GetSetting(StorageHubKey) ?? "";
        // The saved backup target is shown only when separate backup applies. Because the role was
        // just set to local, the field starts empty here.
        TxtBackupTarget.Text = IsSeparateBackupEnabled() ? (_db.GetSetting(BackupTargetKey) ?? "") : "";
        TxtBackingFolder.Text = _db.GetSetting(BackingFolderKey) ?? DefaultBackingFolder;
        TxtProofSource.Text = _db.GetSetting(ProofSourceKey) ?? DefaultProofSource;
        TxtProofLocal.Text = _db.GetSetting(ProofLocalKey) ?? DefaultProofLocal;
        // With no saved installer path, uses the first default candidate that exists on disk, or
        // an empty string.
        TxtResilioInstallerPath.Text = _db.GetSetting(ResilioInstallerKey) ?? FindDefaultResilioInstallerPath();
        // With no saved link, uses the key from a default offline setup file if one is found,
        // otherwise an empty string.
        TxtResilioShareLink.Text = _db.GetSetting(ResilioShareLinkKey) ?? LoadDefaultResilioShareLink();
        _activePage = UserNodeRole;
        // Preset access defaults to "Private" (the first item); it's a label, not enforced.
        CmbFolderAccess.SelectedIndex = 0;
        LoadFolderDraftRows();
        LoadConnectionPackRows();
        UpdateSetupRoleControls();
        RefreshDriveStatus();
        RefreshMappingStatus();
        RefreshResilioStatus();
        CheckProof(showMissingAsNeutral: true);
        LoadGateRows();
        RefreshWizardStatuses();
        ApplySetupPage();
        ValidateBackingFolder(showMessage: false);
        TxtStatus.Text = "Ready. This screen connects this PC to FloDrive. Server setup happens in the separate server tool.";
    }

    /// <summary>
    /// A missing setting compares unequal, so it reads as the local role.
    /// </summary>
    private bool IsSavedStorageHubRole() =>
        string.Equals(_db.GetSetting(SetupRoleKey), StorageHubRole, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing or unknown mode value reads as normal hub mode.
    /// </summary>
    private bool IsSavedCloudBackedHubMode() =>
        string.Equals(_db.GetSetting(HubStorageModeKey), CloudBackedHubMode, StringComparison.OrdinalIgnoreCase);

    private bool IsStorageHubSetup() =>
        string.Equals(_setupRole, StorageHubRole, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The mode combo counts only in the hub role. In the local role, index 1 has no effect on
    /// backup or validation.
    /// </summary>
    private bool IsCloudBackedHubSetup() =>
        IsStorageHubSetup() && CmbHubStorageMode.SelectedIndex == 1;

    /// <summary>
    /// Separate backup applies only to a normal, non-cloud-backed hub. This gates the backup field,
    /// its browse button and the backup path that BtnSave stores.
    /// </summary>
    private bool IsSeparateBackupEnabled() =>
        IsStorageHubSetup() && !IsCloudBackedHubSetup();

    /// <summary>
    /// Sets the local role and page, then hands over to ApplySetupPage.
    /// </summary>
    private void BtnLocalPage_Click(object sender, RoutedEventArgs e)
    {
        _setupRole = UserNodeRole;
        _activePage = UserNodeRole;
        ApplySetupPage();
    }

    /// <summary>
    /// The hub role set here lasts only until ApplySetupPage runs, which puts the role and page
    /// back to the local values.
    /// </summary>
    private void BtnServerPage_Click(object sender, RoutedEventArgs e)
    {
        _setupRole = StorageHubRole;
        _activePage = StorageHubRole;
        ApplySetupPage();
    }

    /// <summary>
    /// ApplySetupPage replaces this page value with the local page, so the folders panel stays
    /// collapsed.
    /// </summary>
    private void BtnFoldersPage_Click(object sender, RoutedEventArgs e)
    {
        _activePage = FoldersPage;
        ApplySetupPage();
    }

    /// <summary>
    /// Puts the window into its local-setup state whatever page was requested. Role and page return
    /// to the local values, only the local panel is visible and only the local button is
    /// highlighted. The backup-field rule and the role controls run after that, so they see the
    /// local role.
    /// </summary>
    private void ApplySetupPage()
    {
        // These fixed flags drive the colour choices below: blue for the local button, muted
        // purple-grey for the other two.
        var isLocal = true;
        var isServer = false;
        var isFolders = false;
        _setupRole = UserNodeRole;
        _activePage = UserNodeRole;
        LocalSetupPanel.Visibility = Visibility.Visible;
        ServerSetupPanel.Visibility = Visibility.Collapsed;
        FoldersPanel.Visibility = Visibility.Collapsed;
        BtnLocalPage.Background = new SolidColorBrush(isLocal ? WpfColor.FromRgb(37, 99, 235) : WpfColor.FromRgb(58, 58, 94));
        BtnServerPage.Background = new SolidColorBrush(isServer ? WpfColor.FromRgb(37, 99, 235) : WpfColor.FromRgb(58, 58, 94));
        BtnFoldersPage.Background = new SolidColorBrush(isFolders ? WpfColor.FromRgb(37, 99, 235) : WpfColor.FromRgb(58, 58, 94));
        // Refills the saved backup path only into an empty field, so typed text survives. When
        // separate backup does not apply, the field is cleared, so BtnSave cannot store a stale
        // backup target.
        if (IsSeparateBackupEnabled() && string.IsNullOrWhiteSpace(TxtBackupTarget.Text))
            TxtBackupTarget.Text = _db.GetSetting(BackupTargetKey) ?? "";
        if (!IsSeparateBackupEnabled())
            TxtBackupTarget.Text = "";

        UpdateSetupRoleControls();
    }

    /// <summary>
    /// Clears first, so reloading replaces the drafts rather than appending duplicates.
    /// </summary>
    private void LoadFolderDraftRows()
    {
        _folderDraftRows.Clear();
        foreach (var draft in FloDriveFolderDraftStore.Load(_db))
            _folderDraftRows.Add(draft);
    }

    /// <summary>
    /// Restores shared-folder records from JSON in the settings store. Each row's local folder and
    /// note are recomputed rather than taken from the JSON, so a changed backing folder takes
    /// effect on load. Rows without a folder name or key are dropped. Unreadable JSON leaves the
    /// list empty, and the next save writes back only the rows present then.
    /// </summary>
    private void LoadConnectionPackRows()
    {
        _connectionPackRows.Clear();
        var json = _db.GetSetting(ConnectionPacksKey);
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            var rows = JsonSerializer.Deserialize<List<FloDriveConnectionPackRow>>(json) ?? new List<FloDriveConnectionPackRow>();
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.FolderName) || string.IsNullOrWhiteSpace(row.ResilioLink)) continue;
                // Cloud rows keep the structure of their expected subfolder under the backing
                // folder. File rows get backing folder plus folder name, e.g. C:\Base and
                // "Accounts" give C:\Base\Accounts.
                row.LocalFolder = row.SourceKind == "Cloud"
                    ? DeriveLocalFolderFromSubfolder(row.PackExpectedLocalFolder)
                    : DerivePreferredLocalFolder(row.FolderName, row.PackExpectedLocalFolder);
                row.LocalPathNote = row.SourceKind == "Cloud"
                    ? "From Syderio's company folder list."
                    : BuildLocalPathNote(row.LocalFolder, row.PackExpectedLocalFolder);
                _connectionPackRows.Add(row);
            }
        }
        catch
        {
            _connectionPackRows.Clear();
        }
    }

    /// <summary>
    /// Local folders are recomputed first, so the stored JSON matches the current drive state. All
    /// rows are then written as a single indented setting.
    /// </summary>
    private void SaveConnectionPackRows()
    {
        UpdateConnectionPackLocalFolders();
        var rows = _connectionPackRows.ToList();
        _db.SetSetting(ConnectionPacksKey, JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Results replace the previous lock list. A failure is logged and shown in the lock status
    /// line instead of leaving the click handler.
    /// </summary>
    private void BtnScanStuckLocks_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only ticked rows whose local folder exists right now are scanned, passed as (folder
            // name, folder path) pairs. The others are skipped without a message.
            var roots = _connectionPackRows
                .Where(r => r.IsSelected && !string.IsNullOrWhiteSpace(r.LocalFolder) && Directory.Exists(r.LocalFolder))
                .Select(r => (r.FolderName, r.LocalFolder))
                .ToList();
            var found = FloDriveForceUnlockScanner.Scan(roots);
            _stuckLockRows.Clear();
            foreach (var lockInfo in found)
                _stuckLockRows.Add(new FloDriveStuckLockRow(lockInfo));
            TxtStuckLockStatus.Text = found.Count == 0
                ? "No lock files found in your connected folders."
                : $"Found {found.Count} lock(s). Select one, check who holds it, then Remove selected lock… if you are sure it is stuck.";
        }
        catch (Exception ex)
        {
            Logger.Warn("[FloDriveLocks] stuck-lock scan failed: " + ex.Message);
            TxtStuckLockStatus.Text = "Scan failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Needs a selected lock and an explicit Yes. On success the row leaves the list and a warning
    /// log line records whose lock was removed. On failure the scanner's error text goes to the
    /// log, the status line and a message box.
    /// </summary>
    private void BtnRemoveStuckLock_Click(object sender, RoutedEventArgs e)
    {
        var selected = GridStuckLocks.SelectedItem as FloDriveStuckLockRow;
        if (selected == null)
        {
            MessageBox.Show("Select a lock in the list first.", "Remove a stuck lock",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // An explicit, named action. Breaking another person's legitimate edit lock risks losing their
        // unsaved work, so the user must confirm the specific holder before anything is deleted.
        var confirm = MessageBox.Show(
            $"This removes the editing lock that {selected.OwnerDisplay}'s computer left on \"{selected.DocumentName}\" " +
            $"in {selected.FolderName} (created {selected.AgeDisplay} ago).{Environment.NewLine}{Environment.NewLine}" +
            "Only do this if you are sure they are not still busy in the document. Remove the lock?",
            "Remove a stuck lock", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        if (FloDriveForceUnlockScanner.TryForceUnlock(selected.FlockPath, out var error))
        {
            Logger.Warn($"[FloDriveLocks] FORCE-UNLOCK by user: removed {selected.OwnerDisplay}'s lock on " +
                        $"{selected.DocumentName} in {selected.FolderName} ({selected.FlockPath}).");
            _stuckLockRows.Remove(selected);
            TxtStuckLockStatus.Text = "Removed the lock on \"" + selected.DocumentName + "\".";
        }
        else
        {
            Logger.Warn("[FloDriveLocks] FORCE-UNLOCK failed for " + selected.FlockPath + ": " + error);
            TxtStuckLockStatus.Text = "Could not remove the lock: " + error;
            MessageBox.Show("Could not remove the lock: " + error, "Remove a stuck lock",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reapplies the backup-field rule whenever the mode changes, because choosing cloud-backed
    /// mode turns separate backup off and must clear the field.
    /// </summary>
    private void CmbHubStorageMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsSeparateBackupEnabled() && string.IsNullOrWhiteSpace(TxtBackupTarget.Text))
            TxtBackupTarget.Text = _db.GetSetting(BackupTargetKey) ?? "";
        if (!IsSeparateBackupEnabled())
            TxtBackupTarget.Text = "";
        UpdateSetupRoleControls();
    }

    /// <summary>
    /// The draft name and Flo path are derived relative to the hub root, so editing the hub path
    /// must rederive them.
    /// </summary>
    private void TxtStorageHub_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateDerivedManagedFolderFields();
    }

    /// <summary>
    /// Enables and dims the hub mode and backup controls from the role and mode. Disabled ones drop
    /// to 0.55 opacity. Help text is chosen for three cases: local PC, cloud-backed hub and normal
    /// hub.
    /// </summary>
    private void UpdateSetupRoleControls()
    {
        var isServer = IsStorageHubSetup();
        var cloudBacked = IsCloudBackedHubSetup();
        var backupEnabled = IsSeparateBackupEnabled();
        CmbHubStorageMode.IsEnabled = isServer;
        CmbHubStorageMode.Opacity = isServer ? 1 : 0.55;
        TxtBackupTarget.IsEnabled = backupEnabled;
        BtnBrowseBackup.IsEnabled = backupEnabled;
        TxtBackupTarget.Opacity = backupEnabled ? 1 : 0.55;
        BtnBrowseBackup.Opacity = backupEnabled ? 1 : 0.55;
        TxtHubStorageHelp.Text = !isServer
            ? "Ignored on a staff PC. Only the server setup tool chooses the server storage type."
            : cloudBacked
                ? "Allowed only on the always-on server. The server folder may be Google Drive or OneDrive if files are kept physically local."
                : "Normal server mode keeps live storage on a local/server folder and backs it up separately.";
        TxtStorageHubHelp.Text = cloudBacked
            ? "Cloud-backed folder on the server, for example G:\\My Drive\\Prilebex. Files must be fully local on this machine."
            : "Server, NAS or managed always-on computer folder. Do not choose OneDrive or Google Drive here unless cloud-backed server mode is selected.";
        TxtBackupHelp.Text = !isServer
            ? "Ignored on this staff PC. Backups must run from the server, not through each user's Google Drive or OneDrive."
            : cloudBacked
                ? "Disabled because the server folder itself is cloud-backed. Add a second backup later only as an explicit server-side backup job."
                : "Select this on the server only. It may be Google Drive, OneDrive, external disk or backup software target, but users must not work there.";
    }

    /// <summary>
    /// Rebuilds the checklist rows: drive, sync app, shared folders, verification and two fixed
    /// advisory rows. The drive row uses the VHDX check and falls back to the old mapping check
    /// only when no Flo drive is found. An exception in the drive check becomes a "Check failed"
    /// row, and the remaining rows are still added.
    /// </summary>
    private void LoadGateRows()
    {
        _gateRows.Clear();

        // The recommended Flo drive is a branded VHDX. Surface its state here so the checklist is
        // honest about whether the user is on the legacy SUBST path or the new Flo drive.
        try
        {
            var vhd = FloDriveDriveMapper.InspectVhd(SelectedLetter(), FloVhdPath());
            if (vhd.IsFloDrive)
                _gateRows.Add(new FloDriveGateRow("Flo drive", "Ready", vhd.Detail));
            else
            {
                var letter = SelectedLetter();
                var backing = TxtBackingFolder.Text.Trim();
                var map = FloDriveDriveMapper.Inspect(letter, backing);
                _gateRows.Add(new FloDriveGateRow(
                    "Flo drive",
                    map.IsMappedToExpectedPath ? "Ready (old style)" : "Needs action",
                    map.IsMappedToExpectedPath
                        ? "Working, but run Create/repair to upgrade to the branded Flo drive."
                        : map.Message));
            }
        }
        catch (Exception ex)
        {
            _gateRows.Add(new FloDriveGateRow("Flo drive", "Check failed", ex.Message));
        }

        // Installed and running gives "Running", installed only gives "Stopped", otherwise
        // "Missing".
        var resilio = FloDriveResilioInspector.Inspect();
        _gateRows.Add(new FloDriveGateRow(
            "Resilio",
            resilio.IsInstalled && resilio.IsRunning ? "Running" : resilio.IsInstalled ? "Stopped" : "Missing",
            resilio.Detail));

        var packCount = _connectionPackRows.Count;
        var selectedPackCount = _connectionPackRows.Count(r => r.IsSelected);
        // A folder counts as verified once a check has recorded any placeholder or full file.
        // VerifyConnectionPackAsync sets those counts.
        var verifiedPackCount = _connectionPackRows.Count(r => r.PlaceholderCount > 0 || r.FullFileCount > 0);
        _gateRows.Add(new FloDriveGateRow("Shared folders", packCount > 0 ? "Loaded" : "Needed", $"{packCount} folder(s), {selectedPackCount} selected."));
        _gateRows.Add(new FloDriveGateRow("Folder verification", verifiedPackCount > 0 ? "Started" : "Needed", $"{verifiedPackCount} folder(s) have local files visible."));
        _gateRows.Add(new FloDriveGateRow("Access presets", "Recorded only", "Shared folder access is not enforced yet."));
        _gateRows.Add(new FloDriveGateRow("File warnings", "Advisory", "Syderio watches Office/CAD lock markers and warns other users. Heads-up only, not a hard lock."));
    }

    /// <summary>
    /// Green border when the inspector reports the letter available, red otherwise.
    /// </summary>
    private void RefreshDriveStatus()
    {
        var status = FloDriveDriveInspector.Inspect(SelectedLetter());
        TxtDriveRoot.Text = status.RootPath;
        TxtDriveStatus.Text = status.Status;
        TxtDriveDetail.Text = status.Detail;
        DriveStatusPanel.BorderBrush = status.IsAvailable
            ? new SolidColorBrush(WpfColor.FromRgb(34, 197, 94))
            : new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
    }

    private void CmbDriveLetter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshDriveStatus();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshDriveStatus();
        RefreshMappingStatus();
        RefreshResilioStatus();
        ValidateBackingFolder(showMessage: false);
        CheckProof(showMissingAsNeutral: true);
        TxtStatus.Text = "Checks refreshed: Flo drive, Resilio and local test folder.";
    }

    /// <summary>
    /// An explicit VHDX setting wins. Otherwise the path is derived from the current backing folder
    /// text, so editing that field changes which file every VHDX check inspects.
    /// </summary>
    private string FloVhdPath()
    {
        return _db.GetSetting(VhdxPathKey) ?? FloDriveDriveMapper.DefaultFloVhdPath(TxtBackingFolder.Text.Trim());
    }

    /// <summary>
    /// Besides a confirmed Flo drive, the statuses "Ready", "Not mounted" and "Needs upgrade" also
    /// get the green border. Any other status is red.
    /// </summary>
    private void SetVhdMappingStatus(FloVhdStatus status)
    {
        TxtMappingStatus.Text = status.Status;
        TxtMappingDetail.Text = status.Detail;
        MappingStatusPanel.BorderBrush = status.IsFloDrive || status.Status == "Ready" || status.Status == "Not mounted" || status.Status == "Needs upgrade"
            ? new SolidColorBrush(WpfColor.FromRgb(34, 197, 94))
            : new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));

        // A drive that still mounted last time but not this time is the silent "my drive came up empty"
        // case — show the breadcrumb the boot self-test left behind.
        var breadcrumb = FloDriveMountBreadcrumb.ReadLatest();
        if (string.IsNullOrWhiteSpace(breadcrumb))
        {
            TxtMappingBreadcrumb.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtMappingBreadcrumb.Text = "Last boot self-test: " + breadcrumb;
            TxtMappingBreadcrumb.Visibility = Visibility.Visible;
        }

        // The shrink note is hidden when it is an empty string, just as the breadcrumb above is
        // hidden when blank.
        var shrinkNote = FloDriveShrinkService.PageLine(status.Letter, status.VhdPath);
        TxtMappingShrinkNote.Text = shrinkNote;
        TxtMappingShrinkNote.Visibility = shrinkNote.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A VHDX that is a Flo drive, exists on disk or needs an upgrade is shown through
    /// SetVhdMappingStatus. Only otherwise is the old-style mapping inspected. Any exception turns
    /// the panel red and shows its message.
    /// </summary>
    private void RefreshMappingStatus()
    {
        try
        {
            var letter = SelectedLetter();
            var backing = TxtBackingFolder.Text.Trim();
            var vhd = FloDriveDriveMapper.InspectVhd(letter, FloVhdPath());
            if (vhd.IsFloDrive || vhd.VhdFileExists || vhd.Status == "Needs upgrade")
            {
                // Show the VHDX state (ready, or needs-upgrade when an existing Flo drive hasn't been
                // updated to the new name/icon yet).
                SetVhdMappingStatus(vhd);
                return;
            }

            var status = FloDriveDriveMapper.Inspect(letter, backing);
            // No Flo drive yet; report any legacy old-style drive honestly (or that there is none).
            SetMappingStatus(status);
        }
        catch (Exception ex)
        {
            TxtMappingStatus.Text = "Check failed";
            TxtMappingDetail.Text = ex.Message;
            MappingStatusPanel.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
        }
    }

    /// <summary>
    /// Green when the letter maps to the expected path or the backing folder merely exists. The
    /// breadcrumb is hidden because it only accompanies the VHDX view.
    /// </summary>
    private void SetMappingStatus(FloDriveMappingStatus status)
    {
        TxtMappingStatus.Text = status.Status;
        TxtMappingDetail.Text = status.Message;
        MappingStatusPanel.BorderBrush = status.IsMappedToExpectedPath || status.BackingPathExists
            ? new SolidColorBrush(WpfColor.FromRgb(34, 197, 94))
            : new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
        TxtMappingBreadcrumb.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Green only when the app is both installed and running. The path line reads "not resolved"
    /// when the inspector returns no install path.
    /// </summary>
    private void RefreshResilioStatus()
    {
        var status = FloDriveResilioInspector.Inspect();
        TxtResilioStatus.Text = status.Status;
        TxtResilioDetail.Text = status.Detail;
        TxtResilioPath.Text = string.IsNullOrWhiteSpace(status.InstallPath)
            ? "Path: not resolved"
            : "Path: " + status.InstallPath;
        ResilioStatusPanel.BorderBrush = status.IsInstalled && status.IsRunning
            ? new SolidColorBrush(WpfColor.FromRgb(34, 197, 94))
            : new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
    }

    /// <summary>
    /// The dialog starts in the current installer's folder if that file exists, otherwise in the
    /// default test folder if it is reachable. Cancelling keeps the current path.
    /// </summary>
    private void BtnBrowseResilioInstaller_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select approved Resilio installer",
            Filter = "Installer (*.exe)|*.exe|All files (*.*)|*.*",
            FileName = ResilioInstallerFileName
        };
        var current = TxtResilioInstallerPath.Text.Trim();
        if (File.Exists(current))
            dialog.InitialDirectory = Path.GetDirectoryName(current);
        else if (Directory.Exists(DefaultProofSource))
            dialog.InitialDirectory = DefaultProofSource;

        if (dialog.ShowDialog(this) == true)
        {
            TxtResilioInstallerPath.Text = dialog.FileName;
            TxtStatus.Text = "Selected Resilio installer: " + dialog.FileName;
        }
        else
        {
            TxtStatus.Text = "No Resilio installer selected. Browse to the approved installer, or refresh if Resilio is already installed.";
        }
    }

    /// <summary>
    /// If the app is already installed, this only starts it. Otherwise it needs an existing
    /// installer file and a Yes, then saves the path, runs the installer elevated and silently, and
    /// inspects again. Any exception, including a timeout or non-zero exit raised by RunInstaller,
    /// ends in the status line with the status panel refreshed.
    /// </summary>
    private void BtnInstallResilio_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var current = FloDriveResilioInspector.Inspect();
            if (current.IsInstalled)
            {
                StartResilio(current.InstallPath);
                RefreshResilioStatus();
                TxtStatus.Text = "Resilio is installed. FloDrive started it if it was not already running.";
                return;
            }

            var installerPath = TxtResilioInstallerPath.Text.Trim();
            if (!File.Exists(installerPath))
            {
                MessageBox.Show(
                    "Choose the approved Resilio installer first. It is not included inside the normal Syderio update.",
                    "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtStatus.Text = "Resilio was not installed. Choose the approved installer first, or refresh if Resilio is already installed.";
                return;
            }

            var result = MessageBox.Show(
                "Install Resilio from the selected installer? Continue only if this is the approved/licensed installer for this company.",
                "FloDrive setup", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                TxtStatus.Text = "Resilio install cancelled. Nothing was changed.";
                return;
            }

            // Saved before the run, so the chosen installer is remembered even if the install then
            // fails.
            _db.SetSetting(ResilioInstallerKey, installerPath);
            TxtStatus.Text = "Installing Resilio. Approve the Windows prompt if it appears.";
            // 180000 ms is three minutes. RunInstaller throws if the installer is still running
            // then or exits with a non-zero code, and the catch below reports it.
            RunInstaller(installerPath, "/PERFORMINSTALL /S", 180000);
            current = FloDriveResilioInspector.Inspect();
            if (current.IsInstalled)
            {
                StartResilio(current.InstallPath);
                TxtStatus.Text = "Resilio installed. Start or connect the shared folder in Resilio when prompted.";
            }
            else
            {
                TxtStatus.Text = "Installer finished, but FloDrive could not detect Resilio yet. Start Resilio manually and refresh.";
            }
            RefreshResilioStatus();
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Could not install/start Resilio: " + ex.Message;
            RefreshResilioStatus();
        }
    }

    /// <summary>
    /// Only the text field changes; the setting is written by BtnSave. Setting the text raises
    /// TextChanged, which rederives the draft fields.
    /// </summary>
    private void BtnBrowseHub_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the FloDrive server folder"
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtStorageHub.Text = dialog.SelectedPath;
            TxtStatus.Text = "Selected server folder: " + dialog.SelectedPath;
        }
        else
        {
            TxtStatus.Text = "No server folder selected. Staff PCs do not need this; server setup happens in the server tool.";
        }
    }

    /// <summary>
    /// Only the field changes. BtnSave stores it only while separate backup applies, otherwise it
    /// saves an empty backup path.
    /// </summary>
    private void BtnBrowseBackup_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select FloDrive backup target"
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtBackupTarget.Text = dialog.SelectedPath;
            TxtStatus.Text = "Selected backup target: " + dialog.SelectedPath;
        }
        else
        {
            TxtStatus.Text = "No backup target selected. Backups are configured on the server, not on this staff PC.";
        }
    }

    /// <summary>
    /// The dialog starts at the typed path when that folder exists. After a choice, the name and
    /// Flo path fields are rederived from the new hub path.
    /// </summary>
    private void BtnBrowseFolderHub_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the server folder to share"
        };

        if (!string.IsNullOrWhiteSpace(TxtFolderHubPath.Text) && Directory.Exists(TxtFolderHubPath.Text.Trim()))
            dialog.SelectedPath = TxtFolderHubPath.Text.Trim();

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtFolderHubPath.Text = dialog.SelectedPath;
            UpdateDerivedManagedFolderFields();
            TxtStatus.Text = "Selected shared server folder: " + dialog.SelectedPath;
        }
        else
        {
            TxtStatus.Text = "No shared folder selected.";
        }
    }

    private void TxtFolderHubPath_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateDerivedManagedFolderFields();
    }

    /// <summary>
    /// Saves the form as a draft record: it edits the selected grid row, or appends a new row when
    /// none is selected. Name and Flo path come from the hub path, not from their text boxes. Only
    /// the local draft store is written.
    /// </summary>
    private void BtnAddFolderDraft_Click(object sender, RoutedEventArgs e)
    {
        var hubPath = TxtFolderHubPath.Text.Trim();
        var name = DeriveManagedFolderName(hubPath);
        var floPath = DeriveFloPathFromHubPath(hubPath);
        var access = CmbFolderAccess.SelectedItem as string ?? "Private";
        var notes = TxtFolderNotes.Text.Trim();

        // A blank hub path, or one DirectoryInfo cannot parse, yields an empty name and stops
        // here.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Choose or type the server folder first.", "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtStatus.Text = "No shared folder saved. Choose or type the server folder first.";
            return;
        }
        if (string.IsNullOrWhiteSpace(hubPath))
        {
            MessageBox.Show("Choose or type the server folder path first.", "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtStatus.Text = "No shared folder saved. Choose or type the server folder path first.";
            return;
        }
        // The Flo path is empty only when neither a hub-relative path nor a folder name could be
        // derived.
        if (string.IsNullOrWhiteSpace(floPath))
        {
            MessageBox.Show("FloDrive could not derive the Q:\\ path. Check the server folder path.", "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtStatus.Text = "No shared folder saved. FloDrive could not derive the FloDrive (Q:) path.";
            return;
        }

        // The grid selection decides between updating an existing record and adding a new one.
        var existing = GridFolderDrafts.SelectedItem as FloDriveFolderDraft;
        if (existing == null)
        {
            existing = new FloDriveFolderDraft();
            _folderDraftRows.Add(existing);
        }

        existing.Name = name;
        existing.HubPath = hubPath;
        existing.FloPath = floPath;
        existing.AccessPreset = access;
        existing.Status = "Recorded";
        existing.Notes = notes;
        existing.UpdatedUtc = DateTime.UtcNow;

        SaveFolderDraftRows();
        // Refresh redraws the edited row. Clearing the form also deselects, so the next Add
        // creates a new record.
        GridFolderDrafts.Items.Refresh();
        ClearFolderDraftForm();
        TxtStatus.Text = "Shared-folder record saved locally. No files, Resilio shares or permissions were changed.";
    }

    /// <summary>
    /// Removes the selected record from the grid and the store, then clears the form.
    /// </summary>
    private void BtnRemoveFolderDraft_Click(object sender, RoutedEventArgs e)
    {
        if (GridFolderDrafts.SelectedItem is not FloDriveFolderDraft selected)
        {
            TxtStatus.Text = "Select a shared-folder record first.";
            return;
        }

        _folderDraftRows.Remove(selected);
        SaveFolderDraftRows();
        ClearFolderDraftForm();
        TxtStatus.Text = "Shared-folder record removed locally. No files, Resilio shares or permissions were changed.";
    }

    /// <summary>
    /// Fills the form from the chosen record. Setting the hub path text raises TextChanged, which
    /// rederives the name and Flo path from the current hub root, so the boxes show derived values
    /// rather than the stored ones.
    /// </summary>
    private void GridFolderDrafts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GridFolderDrafts.SelectedItem is not FloDriveFolderDraft selected) return;

        TxtFolderName.Text = selected.Name;
        TxtFolderHubPath.Text = selected.HubPath;
        TxtFolderFloPath.Text = DeriveFloPathFromHubPath(selected.HubPath);
        CmbFolderAccess.SelectedItem = selected.AccessPreset;
        TxtFolderNotes.Text = selected.Notes;
    }

    private void SaveFolderDraftRows()
    {
        FloDriveFolderDraftStore.Save(_db, _folderDraftRows);
    }

    private void ClearFolderDraftForm()
    {
        // Deselecting first makes the selection handler return early, so it cannot refill the
        // fields being cleared. Clearing the hub path then blanks the derived name and Flo path.
        GridFolderDrafts.SelectedItem = null;
        TxtFolderName.Text = "";
        TxtFolderHubPath.Text = "";
        TxtFolderFloPath.Text = "";
        TxtFolderNotes.Text = "";
        CmbFolderAccess.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns when the named controls are not yet connected, which can happen when TextChanged
    /// fires while the XAML is still loading.
    /// </summary>
    private void UpdateDerivedManagedFolderFields()
    {
        if (TxtFolderName == null || TxtFolderFloPath == null || TxtFolderHubPath == null)
            return;

        var hubPath = TxtFolderHubPath.Text.Trim();
        TxtFolderName.Text = DeriveManagedFolderName(hubPath);
        TxtFolderFloPath.Text = DeriveFloPathFromHubPath(hubPath);
    }

    /// <summary>
    /// A cloud path is still put into the field so the red warning appears, but the status reports
    /// it as rejected and BtnSave will refuse it. Each assignment also raises TextChanged, which
    /// rechecks and recomputes record paths.
    /// </summary>
    private void BtnBrowseBacking_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the local FloDrive backing folder"
        };

        if (Directory.Exists(TxtBackingFolder.Text.Trim()))
            dialog.SelectedPath = TxtBackingFolder.Text.Trim();

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            if (LooksLikeCloudPath(dialog.SelectedPath))
            {
                TxtBackingFolder.Text = dialog.SelectedPath;
                ValidateBackingFolder(showMessage: true);
                TxtStatus.Text = "Rejected: local PC storage cannot be inside OneDrive, Google Drive or Dropbox. Choose a normal local folder.";
                return;
            }

            TxtBackingFolder.Text = dialog.SelectedPath;
            RefreshMappingStatus();
            ValidateBackingFolder(showMessage: false);
            TxtStatus.Text = "This PC will store downloaded FloDrive files under: " + dialog.SelectedPath;
        }
        else
        {
            TxtStatus.Text = "No local storage folder selected. Use a normal local folder such as C:\\Prilebex.";
        }
    }

    /// <summary>
    /// Each edit revalidates the field, recomputes every record's local save path (each one also
    /// reinspected on disk) and rewrites the wizard text.
    /// </summary>
    private void TxtBackingFolder_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateBackingFolder(showMessage: false);
        UpdateConnectionPackLocalFolders();
        RefreshWizardStatuses();
    }

    private void BtnCheckMapping_Click(object sender, RoutedEventArgs e)
    {
        RefreshDriveStatus();
        RefreshMappingStatus();
        TxtStatus.Text = $"Checked the Flo drive mapping for {SelectedLetter()}:";
    }

    /// <summary>
    /// Runs the create flow for the selected letter and shows its status. The drive panel is
    /// refreshed only when the result is a Flo drive. On failure the mapping check reruns to show
    /// the real state.
    /// </summary>
    private void BtnCreateMapping_Click(object sender, RoutedEventArgs e)
    {
        var result = FloDriveCreateFlow.Run(this, _db, SelectedLetter(), "Syderio");
        TxtStatus.Text = result.StatusText;
        if (result.Status != null) SetVhdMappingStatus(result.Status);
        if (result.Status is { IsFloDrive: true })
            RefreshDriveStatus();
        if (result.Failed)
            RefreshMappingStatus();
    }

    /// <summary>
    /// Two routes. If a VHDX Flo drive or its file is present, it is rolled back to the old mapping
    /// after confirmation and the mount mode is stored as "subst". Otherwise the old-style mapping
    /// is removed, but only when it points at the expected backing folder.
    /// </summary>
    private void BtnRemoveMapping_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var letter = SelectedLetter();
            var backing = TxtBackingFolder.Text.Trim();
            var vhdPath = FloVhdPath();

            // The rollback path: a branded Flo drive goes back to the previous simple SUBST style.
            // The Flo drive file itself is kept.
            var vhd = FloDriveDriveMapper.InspectVhd(letter, vhdPath);
            if (vhd.IsFloDrive || vhd.VhdFileExists)
            {
                var rollback = WpfMessageBox.Show(this,
                    "This switches the Flo drive back to the previous simple style (no Flo name/logo).\n\n" +
                    "IMPORTANT: if any Resilio folders point at " + letter + ":\\ (the Flo drive itself), " +
                    "disconnect them in Resilio FIRST, otherwise pause Resilio before continuing.\n\nContinue?",
                    "Switch Flo drive back", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                // Only an explicit Yes continues. The dialog's default button is No.
                if (rollback != MessageBoxResult.Yes)
                {
                    TxtStatus.Text = "Nothing changed.";
                    return;
                }
                FloDriveDriveMapper.RollbackToSubst(letter, vhdPath, backing, false);
                // Recorded after the rollback call returns, so a throwing rollback leaves the
                // stored mode unchanged.
                _db.SetSetting(MountModeKey, "subst");
                RefreshMappingStatus();
                RefreshDriveStatus();
                TxtStatus.Text = $"{letter}: switched back to the previous simple drive. The Flo drive file was kept.";
                return;
            }

            var status = FloDriveDriveMapper.Inspect(letter, backing);
            if (!status.IsMappedToExpectedPath)
            {
                SetMappingStatus(status);
                TxtStatus.Text = "FloDrive did not remove anything because the selected drive is not mapped to the expected backing folder.";
                return;
            }

            // Legacy old-style drive — the previous tested SUBST mode, kept one click away.
            var updated = FloDriveDriveMapper.RemoveIfMatches(letter, backing);
            SetMappingStatus(updated);
            RefreshDriveStatus();
            TxtStatus.Text = $"{status.Letter}: mapping removed.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Could not remove drive mapping: " + ex.Message;
            RefreshMappingStatus();
        }
    }

    /// <summary>
    /// The dialog starts at the current local test folder when it exists.
    /// </summary>
    private void BtnBrowseProofLocal_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the local Resilio test folder"
        };

        if (Directory.Exists(TxtProofLocal.Text.Trim()))
            dialog.SelectedPath = TxtProofLocal.Text.Trim();

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtProofLocal.Text = dialog.SelectedPath;
            TxtStatus.Text = "Selected local test folder: " + dialog.SelectedPath;
        }
        else
        {
            TxtStatus.Text = "No local test folder selected.";
        }
    }

    /// <summary>
    /// Copies the server test folder path for pasting into the sync app on the server. A blank
    /// field copies nothing.
    /// </summary>
    private void BtnCopyProofSource_Click(object sender, RoutedEventArgs e)
    {
        var path = TxtProofSource.Text.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            TxtStatus.Text = "There is no server test folder to copy. Type or browse to a test folder first.";
            return;
        }

        WpfClipboard.SetText(path);
        TxtStatus.Text = "Server test folder copied. Paste it into Resilio on the server if you are doing the proof test.";
    }

    /// <summary>
    /// Copies the fixed path of the server setup tool and echoes it in the status line.
    /// </summary>
    private void BtnCopyServerSetupPath_Click(object sender, RoutedEventArgs e)
    {
        WpfClipboard.SetText(@"\\fileserver.example\d\Test\FloDrive_Test\FloDriveServerSetup.exe");
        TxtStatus.Text = @"Server setup tool path copied: \\fileserver.example\d\Test\FloDrive_Test\FloDriveServerSetup.exe";
    }

    /// <summary>
    /// Refreshes every panel, then the wizard text and the checklist.
    /// </summary>
    private void BtnWizardRefresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshDriveStatus();
        RefreshMappingStatus();
        RefreshResilioStatus();
        RefreshWizardStatuses();
        LoadGateRows();
        TxtStatus.Text = "Refreshed this PC's Flo drive, Resilio and shared-folder status.";
    }

    /// <summary>
    /// Reuses the create handler, then updates the wizard text and checklist, which that handler
    /// leaves untouched.
    /// </summary>
    private void BtnWizardCreateDrive_Click(object sender, RoutedEventArgs e)
    {
        BtnCreateMapping_Click(sender, e);
        RefreshWizardStatuses();
        LoadGateRows();
    }

    /// <summary>
    /// The same company-list load as at window start, but with status messages shown.
    /// </summary>
    private async void BtnWizardFindPacks_Click(object sender, RoutedEventArgs e)
    {
        await LoadSharedFoldersFromCloudAsync(showStatus: true);
    }

    /// <summary>
    /// Loads one or more offline setup files picked by the user, adding or updating a record for
    /// each with errors shown. It also remembers the folder and saves the records.
    /// </summary>
    private void BtnWizardBrowsePacks_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Load offline FloDrive folder setup file",
            Filter = "FloDrive folder setup files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = "FloDrive-Pack.txt",
            Multiselect = true
        };
        // Starting folder: the last folder used, then the setup-kit subfolder of the default test
        // folder, then the test folder itself.
        var lastFolder = _db.GetSetting(LastPackFolderKey) ?? "";
        if (Directory.Exists(lastFolder)) dialog.InitialDirectory = lastFolder;
        else if (Directory.Exists(Path.Combine(DefaultProofSource, "00 Setup Kit"))) dialog.InitialDirectory = Path.Combine(DefaultProofSource, "00 Setup Kit");
        else if (Directory.Exists(DefaultProofSource)) dialog.InitialDirectory = DefaultProofSource;

        if (dialog.ShowDialog(this) != true)
        {
            TxtStatus.Text = "No file selected. FloDrive normally uses Syderio's company folder list. Use this only if the PC is offline or the server setup file was handed to you.";
            return;
        }

        foreach (var file in dialog.FileNames)
            AddOrUpdateConnectionPack(file, showErrors: true);
        // The first file's folder is remembered, since all picked files come from one dialog
        // folder.
        var loadedDirectory = Path.GetDirectoryName(dialog.FileNames.FirstOrDefault() ?? "");
        if (!string.IsNullOrWhiteSpace(loadedDirectory))
            _db.SetSetting(LastPackFolderKey, loadedDirectory);
        SaveConnectionPackRows();
        SelectFirstConnectionPack();
        RefreshWizardStatuses();
        LoadGateRows();
        // This counts the files picked, including any whose load failed with a message.
        TxtStatus.Text = $"Loaded {dialog.FileNames.Length} offline folder setup file(s).";
    }

    /// <summary>
    /// Copies the selected record's hub path, local folder and key into the advanced fields, then
    /// updates the wizard text.
    /// </summary>
    private void GridConnectionPacks_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplySelectedConnectionPackToAdvancedFields();
        RefreshWizardStatuses();
    }

    /// <summary>
    /// SelectedConnectionPack falls back to the first ticked row or the first row, so a key can be
    /// copied even with no grid selection.
    /// </summary>
    private void BtnWizardCopyKey_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedConnectionPack();
        if (row == null)
        {
            TxtStatus.Text = "Select a shared folder first.";
            return;
        }
        WpfClipboard.SetText(row.ResilioLink);
        TxtStatus.Text = "Resilio key/link copied. In Resilio click +, then Enter a key or link, then paste.";
    }

    /// <summary>
    /// Recomputes paths first, so the copied path matches the current drive state. The folder is
    /// created so the sync app is pointed at an existing directory.
    /// </summary>
    private void BtnWizardCopyLocalPath_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedConnectionPack();
        if (row == null)
        {
            TxtStatus.Text = "Select a shared folder first.";
            return;
        }
        UpdateConnectionPackLocalFolders();
        Directory.CreateDirectory(row.LocalFolder);
        WpfClipboard.SetText(row.LocalFolder);
        TxtStatus.Text = $"Copied {row.LocalFolder}. Paste this when Resilio asks where to save — it will appear as {row.AppearsAs}.";
    }

    /// <summary>
    /// The key is copied before the app starts. The handler stops early when no record is available
    /// or the inspector's install path does not point at an existing file.
    /// </summary>
    private void BtnWizardOpenResilio_Click(object sender, RoutedEventArgs e)
    {
        var selectedRow = SelectedConnectionPack();
        if (selectedRow != null)
        {
            WpfClipboard.SetText(selectedRow.ResilioLink);
            TxtStatus.Text = "Resilio key/link copied. Resilio is opening now.";
        }
        else
        {
            TxtStatus.Text = "Select a shared folder first. FloDrive will copy its key before opening Resilio.";
            return;
        }

        var resilio = FloDriveResilioInspector.Inspect();
        if (string.IsNullOrWhiteSpace(resilio.InstallPath) || !File.Exists(resilio.InstallPath))
        {
            TxtStatus.Text += " Resilio is not installed or its path could not be found.";
            return;
        }
        StartResilio(resilio.InstallPath);
    }

    /// <summary>
    /// Merges the company folder list into the records, removes cloud records that are no longer
    /// listed, recomputes paths, saves, and refreshes the selection, wizard text and checklist.
    /// </summary>
    private async Task LoadSharedFoldersFromCloudAsync(bool showStatus)
    {
        if (showStatus) TxtStatus.Text = "Looking in Syderio's company folder list.";
        TxtWizardPackStatus.Text = "Looking in Syderio's company folder list for folders shared from the server...";

        var result = await _folderRegistry.LoadSharedFoldersAsync();
        if (!result.Success)
        {
            TxtWizardPackStatus.Text = result.Message;
            TxtStatus.Text = result.Message;
            RefreshWizardStatuses();
            // RefreshWizardStatuses rewrites the pack status line with its own summary, so the
            // failure message is set again afterwards to keep it visible.
            TxtWizardPackStatus.Text = result.Message;
            LoadGateRows();
            return;
        }

        // Cloud rows that are not in the new list are dropped after it is applied, so folders removed
        // from the company list disappear here too; file-loaded rows are left alone. The failure path above
        // returns before this point, so a failed load keeps the previous cloud rows.
        var currentCloudKeys = result.Folders.Select(f => $"cloud:{f.Id}").ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each listed folder is updated or added before stale rows are removed. A row matched by
        // name receives the new key here and so survives the removal step.
        foreach (var folder in result.Folders)
            AddOrUpdateCloudFolder(folder);

        // ToList takes a snapshot, so removing from the collection does not disturb the
        // enumeration.
        foreach (var cloudRow in _connectionPackRows.Where(r => r.SourceKind == "Cloud" && !currentCloudKeys.Contains(r.PackPath)).ToList())
            _connectionPackRows.Remove(cloudRow);

        // Whether folders join under the Flo drive may have changed, so every record's path is
        // recomputed before saving.
        UpdateConnectionPackLocalFolders();
        SaveConnectionPackRows();
        SelectFirstConnectionPack();
        RefreshWizardStatuses();
        LoadGateRows();
        TxtStatus.Text = result.Message + " Looked in Syderio's company folder list. File loading is only an offline fallback.";
    }

    /// <summary>
    /// Keys a cloud record as "cloud:" plus the folder id. It matches an existing row by that key,
    /// or by name among cloud rows, so a folder listed again under a new id reuses its row and
    /// keeps its tick. New rows start ticked. A blank name becomes "Shared folder" and a blank
    /// subfolder becomes the name, e.g. "Accounts" under C:\Base gives C:\Base\Accounts.
    /// </summary>
    private void AddOrUpdateCloudFolder(FloDriveSharedFolder folder)
    {
        var folderName = string.IsNullOrWhiteSpace(folder.Name) ? "Shared folder" : folder.Name.Trim();
        var expectedSubfolder = string.IsNullOrWhiteSpace(folder.ExpectedSubfolder) ? folderName : folder.ExpectedSubfolder.Trim();
        var localFolder = DeriveLocalFolderFromSubfolder(expectedSubfolder);
        var cloudKey = $"cloud:{folder.Id}";

        var row = _connectionPackRows.FirstOrDefault(r =>
            string.Equals(r.PackPath, cloudKey, StringComparison.OrdinalIgnoreCase) ||
            (r.SourceKind == "Cloud" && string.Equals(r.FolderName, folderName, StringComparison.OrdinalIgnoreCase)));
        if (row == null)
        {
            row = new FloDriveConnectionPackRow { IsSelected = true };
            _connectionPackRows.Add(row);
        }

        row.SourceKind = "Cloud";
        row.PackPath = cloudKey;
        row.FolderName = folderName;
        row.HubPath = folder.HubPath ?? "";
        row.HubMachine = folder.HubMachine ?? "";
        row.PackExpectedLocalFolder = expectedSubfolder;
        row.LocalFolder = localFolder;
        row.LocalPathNote = "From Syderio's company folder list.";
        row.ResilioLink = folder.ResilioKey;
        row.Notes = folder.Notes ?? "";
        // The status comes from a single disk check with no polling.
        row.Status = InspectConnectionFolder(localFolder).Status;
        row.LastCheckedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Verifies the selected record with polling, then saves the counts and refreshes the wizard
    /// and checklist.
    /// </summary>
    private async void BtnWizardCheckFolder_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedConnectionPack();
        if (row == null)
        {
            TxtStatus.Text = "Select a folder first.";
            return;
        }
        await VerifyConnectionPackAsync(row, poll: true);
        SaveConnectionPackRows();
        RefreshWizardStatuses();
        LoadGateRows();
    }

    /// <summary>
    /// Verifies ticked rows one after another. Each can take about a minute when no files appear,
    /// so the wait grows with the number of rows.
    /// </summary>
    private async void BtnWizardCheckSelected_Click(object sender, RoutedEventArgs e)
    {
        var rows = _connectionPackRows.Where(r => r.IsSelected).ToList();
        if (rows.Count == 0)
        {
            TxtStatus.Text = "Tick at least one folder first.";
            return;
        }

        foreach (var row in rows)
            await VerifyConnectionPackAsync(row, poll: true);
        SaveConnectionPackRows();
        RefreshWizardStatuses();
        LoadGateRows();
    }

    private void BtnWizardOpenInFlo_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedConnectionPack();
        if (row == null)
        {
            TxtStatus.Text = "Select a folder first.";
            return;
        }

        // The Flo path is opened only when it exists; otherwise Explorer opens the
        // local backing folder, which is created first so that the open cannot fail.
        var floPath = $@"{SelectedLetter()}:\{row.FolderName}";
        Directory.CreateDirectory(row.LocalFolder);
        // floPath is the drive letter plus the folder name, e.g. Q:\Accounts. It does not depend
        // on the row's local folder, which may sit under the backing folder instead.
        if (Directory.Exists(floPath))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = floPath,
                UseShellExecute = true
            });
            TxtStatus.Text = "Opened " + floPath + ".";
        }
        else
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = row.LocalFolder,
                UseShellExecute = true
            });
            TxtStatus.Text = $"The Flo ({SelectedLetter()}:) drive is not mounted on this PC — opened {row.LocalFolder} instead. "
                + "Create the drive in step 1, then this folder appears as " + floPath + ".";
        }
    }

    /// <summary>
    /// Uses the default setup file if one is found, otherwise asks for one. It copies the key,
    /// expected local folder and hub path into the advanced fields and settings, then adds the file
    /// as a record. A file without a key stops before anything is saved.
    /// </summary>
    private void BtnLoadResilioPack_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var packPath = FindDefaultResilioConnectionPackPath();
            if (string.IsNullOrWhiteSpace(packPath))
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select offline FloDrive folder setup file",
                    Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                    FileName = ResilioConnectionPackFileName
                };
                if (Directory.Exists(DefaultProofSource))
                    dialog.InitialDirectory = DefaultProofSource;

                if (dialog.ShowDialog(this) != true)
                {
                    TxtStatus.Text = $"No file selected. FloDrive looked first in {Path.Combine(DefaultProofSource, "00 Setup Kit")} and {DefaultProofSource}.";
                    return;
                }
                packPath = dialog.FileName;
            }

            var values = LoadResilioConnectionPack(packPath);
            values.TryGetValue("ResilioLink", out var link);
            values.TryGetValue("ExpectedLocalFolder", out var localFolder);
            values.TryGetValue("HubPath", out var hubPath);
            if (string.IsNullOrWhiteSpace(link))
            {
                MessageBox.Show(
                    "The offline folder setup file did not contain a Resilio link or key.",
                    "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtStatus.Text = "Could not load " + packPath + ": no Resilio key/link was found.";
                return;
            }

            TxtResilioShareLink.Text = link;
            // Empty values leave the current local and hub fields as they are, and those field
            // values are what get saved next.
            if (!string.IsNullOrWhiteSpace(localFolder)) TxtProofLocal.Text = localFolder;
            if (!string.IsNullOrWhiteSpace(hubPath)) TxtProofSource.Text = hubPath;
            _db.SetSetting(ResilioShareLinkKey, link);
            _db.SetSetting(ProofLocalKey, TxtProofLocal.Text.Trim());
            _db.SetSetting(ProofSourceKey, TxtProofSource.Text.Trim());
            AddOrUpdateConnectionPack(packPath, showErrors: false);
            SaveConnectionPackRows();
            SelectFirstConnectionPack();
            RefreshWizardStatuses();
            TxtStatus.Text = "Loaded offline folder setup file: " + packPath;
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Could not load offline folder setup file: " + ex.Message;
        }
    }

    private void BtnOpenResilioLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var link = TxtResilioShareLink.Text.Trim();
            if (string.IsNullOrWhiteSpace(link))
            {
                MessageBox.Show("Paste or load the Resilio share link/key first.", "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtStatus.Text = "Paste a Resilio key first, or choose a shared folder from the company list.";
                return;
            }

            // The link is saved before opening, so it is kept even if the launch throws.
            _db.SetSetting(ResilioShareLinkKey, link);
            // Stage the local folder path first so Resilio's folder-picker paste gets the right location.
            WpfClipboard.SetText(TxtProofLocal.Text.Trim());
            // Values with a web or app scheme prefix, as listed in LooksLikeLaunchableLink, are
            // handed to the shell to open.
            if (LooksLikeLaunchableLink(link))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = link,
                    UseShellExecute = true
                });
                TxtStatus.Text = "Resilio link opened. The local folder path was copied; paste it when Resilio asks where to save the folder.";
            }
            else
            {
                // Resilio's "Enter a key or link" fields take the raw key, not a URL, so
                // hand the key over and open the app instead of relying on Windows to
                // resolve a scheme that does not exist.
                WpfClipboard.SetText(link);
                // In this branch the local path copied earlier has been replaced by the key, so
                // the user has to enter the local folder separately, as the status text asks.
                var resilio = FloDriveResilioInspector.Inspect();
                if (string.IsNullOrWhiteSpace(resilio.InstallPath) || !File.Exists(resilio.InstallPath))
                {
                    TxtStatus.Text = "Resilio key copied, but FloDrive could not find Resilio to open it. Start Resilio manually, add a folder from key/link, then choose the local folder shown here.";
                    return;
                }
                TxtStatus.Text = "Resilio key copied. Resilio is opening now. Add a folder from key/link, then choose the local folder shown here.";
                StartResilio(resilio.InstallPath);
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Could not open Resilio link/key: " + ex.Message;
        }
    }

    /// <summary>
    /// Copies the key from the advanced field. A blank field copies nothing.
    /// </summary>
    private void BtnCopyResilioLink_Click(object sender, RoutedEventArgs e)
    {
        var link = TxtResilioShareLink.Text.Trim();
        if (string.IsNullOrWhiteSpace(link))
        {
            TxtStatus.Text = "There is no Resilio key to copy. Choose a shared folder first.";
            return;
        }

        WpfClipboard.SetText(link);
        TxtStatus.Text = "Resilio link/key copied.";
    }

    /// <summary>
    /// Copies the local test folder path for the sync app's save-location prompt. A blank field
    /// copies nothing.
    /// </summary>
    private void BtnCopyProofLocal_Click(object sender, RoutedEventArgs e)
    {
        var path = TxtProofLocal.Text.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            TxtStatus.Text = "There is no local folder path to copy. Choose a shared folder first.";
            return;
        }

        WpfClipboard.SetText(path);
        TxtStatus.Text = "Local Resilio folder path copied. Use this when Resilio asks where to save the shared folder.";
    }

    /// <summary>
    /// Scans the search directories for offline setup files and adds or updates records without
    /// error messages. It then saves, selects, and refreshes the wizard and checklist. "added" is
    /// the net change in row count, so files that only updated an existing row are not counted.
    /// </summary>
    private void DiscoverConnectionPacks(bool showStatus)
    {
        var before = _connectionPackRows.Count;
        foreach (var dir in GetConnectionPackSearchDirectories())
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var file in EnumerateConnectionPackFiles(dir))
                AddOrUpdateConnectionPack(file, showErrors: false);
        }
        SaveConnectionPackRows();
        SelectFirstConnectionPack();
        RefreshWizardStatuses();
        LoadGateRows();

        if (showStatus)
        {
            var added = _connectionPackRows.Count - before;
            // The search list is a lazy sequence, so it is rebuilt here from the current field
            // values for the message.
            var searched = string.Join(", ", GetConnectionPackSearchDirectories().Distinct(StringComparer.OrdinalIgnoreCase));
            TxtStatus.Text = added > 0
                ? $"Found {added} new offline folder setup file(s). Looked in: {searched}"
                : "No new offline folder setup files found. Looked in: " + searched + ". Use Load from file if the server saved it somewhere else.";
        }
    }

    /// <summary>
    /// Yields each non-blank candidate and its "00 Setup Kit" subfolder, with duplicates removed
    /// ignoring case. For example, D:\Hub gives D:\Hub and D:\Hub\00 Setup Kit. Whether a folder
    /// exists is checked by the caller.
    /// </summary>
    private IEnumerable<string> GetConnectionPackSearchDirectories()
    {
        var candidates = new[]
        {
            TxtStorageHub.Text.Trim(),
            TxtProofSource.Text.Trim(),
            DefaultProofSource,
            AppContext.BaseDirectory
        };

        foreach (var candidate in candidates.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return candidate;
            yield return Path.Combine(candidate, "00 Setup Kit");
        }
    }

    /// <summary>
    /// Files are gathered into a list inside the try because C# forbids yield return inside a try
    /// block with a catch. An enumeration error yields nothing for that folder.
    /// </summary>
    private static IEnumerable<string> EnumerateConnectionPackFiles(string directory)
    {
        var files = new List<string>();
        try
        {
            files.AddRange(Directory.EnumerateFiles(directory, "FloDrive-*.txt", SearchOption.TopDirectoryOnly));
            // The fixed-name file also matches the "FloDrive-*.txt" pattern, so it can appear
            // twice; the Distinct below drops the duplicate.
            var legacyPack = Path.Combine(directory, ResilioConnectionPackFileName);
            if (File.Exists(legacyPack))
                files.Add(legacyPack);
        }
        catch
        {
            yield break;
        }

        foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
            yield return file;
    }

    /// <summary>
    /// Turns a setup file into a record. It matches an existing row by file path, or by the same
    /// folder name and hub path, so loading a copy from another place updates that row rather than
    /// duplicating it. New rows start ticked. A missing file or a file without a key adds nothing,
    /// and messages appear only when showErrors is true.
    /// </summary>
    private void AddOrUpdateConnectionPack(string path, bool showErrors)
    {
        try
        {
            if (!File.Exists(path))
            {
                if (showErrors)
                    TxtStatus.Text = "Could not load offline folder setup file because it was not found: " + path;
                return;
            }

            var values = LoadResilioConnectionPack(path);
            values.TryGetValue("ResilioLink", out var link);
            values.TryGetValue("HubPath", out var hubPath);
            values.TryGetValue("MachineName", out var hubMachine);
            values.TryGetValue("FolderName", out var folderName);
            values.TryGetValue("ExpectedLocalFolder", out var packExpectedLocalFolder);
            // The throw lands in this method's catch, which shows a message only when showErrors
            // is true.
            if (string.IsNullOrWhiteSpace(link))
                throw new InvalidDataException("The file does not contain a Resilio key or link.");

            // The name comes from the file, then the hub path's last segment, then the file name.
            folderName = NormaliseFolderName(folderName, hubPath, path);
            var localFolder = DerivePreferredLocalFolder(folderName, packExpectedLocalFolder);
            var localPathNote = BuildLocalPathNote(localFolder, packExpectedLocalFolder);

            var row = _connectionPackRows.FirstOrDefault(r =>
                string.Equals(r.PackPath, path, StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(r.FolderName, folderName, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(r.HubPath, hubPath ?? "", StringComparison.OrdinalIgnoreCase)));
            if (row == null)
            {
                row = new FloDriveConnectionPackRow { IsSelected = true };
                _connectionPackRows.Add(row);
            }

            row.SourceKind = "File";
            row.PackPath = path;
            row.FolderName = folderName;
            row.HubPath = hubPath ?? "";
            row.HubMachine = hubMachine ?? "";
            row.PackExpectedLocalFolder = packExpectedLocalFolder ?? "";
            row.LocalFolder = localFolder;
            row.LocalPathNote = localPathNote;
            row.ResilioLink = link;
            row.Status = InspectConnectionFolder(localFolder).Status;
            row.LastCheckedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            if (showErrors)
            {
                MessageBox.Show(
                    $"Could not load this offline folder setup file:{Environment.NewLine}{path}{Environment.NewLine}{ex.Message}",
                    "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Produces a non-empty name where possible: the file's own value, else the hub path's last
    /// folder, else the file name with its prefixes removed.
    /// </summary>
    private static string NormaliseFolderName(string? folderName, string? hubPath, string packPath)
    {
        if (!string.IsNullOrWhiteSpace(folderName)) return folderName.Trim();
        if (!string.IsNullOrWhiteSpace(hubPath))
        {
            try
            {
                // Trailing separators are trimmed so Name returns the last segment, e.g.
                // "\\srv\share\Accounts\" gives "Accounts".
                var fromHub = new DirectoryInfo(hubPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Name;
                if (!string.IsNullOrWhiteSpace(fromHub)) return fromHub;
            }
            catch
            {
                // Fall back to file name.
            }
        }
        // For example, "FloDrive-Pack-Accounts.txt" gives "Accounts", and
        // "FloDrive-Resilio-Link.txt" becomes "Resilio-Link" and then "FloDrive_Test".
        return Path.GetFileNameWithoutExtension(packPath)
            .Replace("FloDrive-Pack-", "", StringComparison.OrdinalIgnoreCase)
            .Replace("FloDrive-", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Resilio-Link", "FloDrive_Test", StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Returns backing folder plus folder name, e.g. C:\Base and "Accounts" give C:\Base\Accounts.
    /// A blank or cloud-looking backing folder is replaced by the default first.
    /// </summary>
    private string DerivePreferredLocalFolder(string folderName, string? packExpectedLocalFolder)
    {
        var backingFolder = TxtBackingFolder.Text.Trim();
        if (string.IsNullOrWhiteSpace(backingFolder)) backingFolder = DefaultBackingFolder;
        if (LooksLikeCloudPath(backingFolder)) backingFolder = DefaultBackingFolder;
        var combined = Path.Combine(backingFolder, folderName);
        // A name such as "..\x", or a rooted name that Path.Combine would return unchanged, fails
        // the inside check and falls back to "Shared folder" under the backing folder.
        return IsInsideFolder(backingFolder, combined) ? combined : Path.Combine(backingFolder, "Shared folder");
    }

    /// <summary>
    /// True only for paths strictly below the base. With base C:\Base: C:\Base\A gives "A" (true),
    /// C:\Base gives "." (false), C:\Other gives "..\Other" (false), and D:\X gives an absolute
    /// path (false). Any path error also returns false.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string candidate)
    {
        try
        {
            var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseFolder));
            var candidateFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            var relative = Path.GetRelativePath(baseFull, candidateFull);
            return relative != "." &&
                   relative != ".." &&
                   !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                   !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) &&
                   !Path.IsPathRooted(relative);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Derives the local storage path for a shared folder straight from the expected
    /// sub-folder recorded when the server published it: the root part is swapped for
    /// this PC's local storage folder, so nested hub paths keep their structure.
    /// Empty/unusable input falls back to &lt;storage folder&gt;\Shared folder.
    /// </summary>
    private string DeriveLocalFolderFromSubfolder(string? expectedSubfolder)
    {
        var backingFolder = TxtBackingFolder.Text.Trim();
        if (string.IsNullOrWhiteSpace(backingFolder) || LooksLikeCloudPath(backingFolder))
            backingFolder = DefaultBackingFolder;

        // Outer slashes are trimmed and forward slashes converted, e.g. "/Projects/A/" becomes
        // "Projects\A".
        var subfolder = string.IsNullOrWhiteSpace(expectedSubfolder) ? "Shared folder" : expectedSubfolder.Trim().Trim('\\', '/');
        subfolder = subfolder.Replace('/', '\\');
        // The loop strips every ".." until no "..\" or "\.." remains, e.g. "A\..\B" becomes
        // "A\\B".
        while (subfolder.Contains("..\\", StringComparison.Ordinal) || subfolder.Contains("\\..", StringComparison.Ordinal))
            subfolder = subfolder.Replace("..", "", StringComparison.Ordinal); // never let a recorded path escape

        // A rooted subfolder such as "D:\X" makes Path.Combine return it unchanged. IsInsideFolder
        // then rejects it and the "Shared folder" fallback is used.
        var combined = Path.Combine(backingFolder, subfolder);
        return IsInsideFolder(backingFolder, combined) ? combined : Path.Combine(backingFolder, "Shared folder");
    }

    /// <summary>
    /// With no suggestion, or a suggestion equal to the chosen path ignoring case, it returns the
    /// plain note. Otherwise it names both paths.
    /// </summary>
    private static string BuildLocalPathNote(string localFolder, string? packExpectedLocalFolder)
    {
        if (string.IsNullOrWhiteSpace(packExpectedLocalFolder) ||
            string.Equals(localFolder, packExpectedLocalFolder.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return "Using the local FloDrive storage folder on this PC.";
        }

        return $"The file suggested {packExpectedLocalFolder}. This PC will use {localFolder} so it appears under FloDrive (Q:).";
    }

    /// <summary>
    /// Fallback order: the grid selection, then the first ticked row, then the first row, then null
    /// when the list is empty.
    /// </summary>
    private FloDriveConnectionPackRow? SelectedConnectionPack()
    {
        return GridConnectionPacks.SelectedItem as FloDriveConnectionPackRow
            ?? _connectionPackRows.FirstOrDefault(r => r.IsSelected)
            ?? _connectionPackRows.FirstOrDefault();
    }

    /// <summary>
    /// Selects only when nothing is selected, so a user's choice is kept. Setting SelectedItem
    /// raises the selection handler, which fills the advanced fields.
    /// </summary>
    private void SelectFirstConnectionPack()
    {
        if (GridConnectionPacks.SelectedItem == null && _connectionPackRows.Count > 0)
            GridConnectionPacks.SelectedItem = _connectionPackRows[0];
    }

    private void ApplySelectedConnectionPackToAdvancedFields()
    {
        var row = SelectedConnectionPack();
        if (row == null) return;
        TxtProofSource.Text = row.HubPath;
        TxtProofLocal.Text = row.LocalFolder;
        TxtResilioShareLink.Text = row.ResilioLink;
    }

    /// <summary>
    /// Inspects the folder up to 20 times, 3 seconds apart, which is the 60 seconds named in the
    /// timeout text. It returns as soon as any file is counted. Each pass stores the counts,
    /// refreshes the grid and rewrites the wizard text. Callers here pass poll as true.
    /// </summary>
    private async Task VerifyConnectionPackAsync(FloDriveConnectionPackRow row, bool poll)
    {
        // Created first so the sync app's target exists and the inspection does not just report a
        // missing folder.
        Directory.CreateDirectory(row.LocalFolder);
        var max = poll ? 20 : 1;
        for (var attempt = 0; attempt < max; attempt++)
        {
            var inspect = InspectConnectionFolder(row.LocalFolder);
            row.PlaceholderCount = inspect.Placeholders;
            row.FullFileCount = inspect.FullFiles;
            row.Status = inspect.Status;
            row.LastCheckedUtc = DateTime.UtcNow;
            GridConnectionPacks.Items.Refresh();
            RefreshWizardStatuses();
            if (inspect.TotalFiles > 0) return;

            TxtWizardVerifyStatus.Text = row.FolderName + ": waiting for files. Resilio may still be connecting.";
            await Task.Delay(3000);
        }

        row.Status = "No files after 60 seconds. Check that Resilio is running on the server, the local path is exact, and the key is the Read & Write key.";
        GridConnectionPacks.Items.Refresh();
    }

    /// <summary>
    /// Counts files below the folder, excluding sync metadata, and splits them into placeholders
    /// and full files. For example, three files of which two end in .rsl return (3, 2, 1, "Ready: 2
    /// placeholder(s), 1 full file(s).").
    /// </summary>
    private static (int TotalFiles, int Placeholders, int FullFiles, string Status) InspectConnectionFolder(string localFolder)
    {
        if (string.IsNullOrWhiteSpace(localFolder) || !Directory.Exists(localFolder))
            return (0, 0, 0, "Local folder not found yet.");

        List<FileInfo> files;
        try
        {
            // The walk is recursive. An enumeration error, such as an unreadable subfolder,
            // returns zero counts with the error in the status.
            files = Directory.EnumerateFiles(localFolder, "*", SearchOption.AllDirectories)
                .Where(path => !IsResilioMetadataFile(localFolder, path))
                .Select(path => new FileInfo(path))
                .ToList();
        }
        catch (Exception ex)
        {
            return (0, 0, 0, "Could not read local folder: " + ex.Message);
        }

        var placeholders = files.Count(IsPlaceholderFile);
        var full = files.Count - placeholders;
        if (files.Count == 0)
            return (0, 0, 0, "Local folder exists but no files have appeared yet.");
        if (placeholders > 0)
            return (files.Count, placeholders, full, $"Ready: {placeholders} placeholder(s), {full} full file(s).");
        return (files.Count, 0, full, $"Files present: {full} full file(s), no placeholders visible.");
    }

    /// <summary>
    /// Rewrites every wizard step line. The drive line prefers the VHDX check. Then come the sync
    /// app line and the folder summary, and the join instructions for one of three cases: joining
    /// inside the Flo drive, drive root missing, or an old-style drive present.
    /// </summary>
    private void RefreshWizardStatuses()
    {
        try
        {
            var vhd = FloDriveDriveMapper.InspectVhd(SelectedLetter(), FloVhdPath());
            if (vhd.IsFloDrive)
            {
                // The branded Flo drive is in place; this is the path Connect points people at.
                TxtWizardDriveStatus.Text = $"Done: Explorer shows Flo ({vhd.Letter}:) with the Flo logo.";
            }
            else
            {
                var map = FloDriveDriveMapper.Inspect(SelectedLetter(), TxtBackingFolder.Text.Trim());
                TxtWizardDriveStatus.Text = map.IsMappedToExpectedPath
                    ? $"Working (old style): run Create/repair to upgrade to the branded Flo ({map.Letter}:) drive."
                    : "Needs action: " + (vhd.VhdFileExists ? vhd.Detail : map.Message);
            }
        }
        catch (Exception ex)
        {
            TxtWizardDriveStatus.Text = "Could not check the Flo drive: " + ex.Message;
        }

        var resilio = FloDriveResilioInspector.Inspect();
        TxtWizardResilioStatus.Text = resilio.IsInstalled && resilio.IsRunning
            ? "Done: Resilio is installed and running."
            : resilio.IsInstalled
                ? "Needs action: Resilio is installed but not running. Click Start Resilio."
                : "Needs action: Resilio is not installed. Use the approved installer.";

        var total = _connectionPackRows.Count;
        var selected = _connectionPackRows.Count(r => r.IsSelected);
        TxtWizardPackStatus.Text = total == 0
            ? "No shared folders loaded yet. Click Refresh folder list. FloDrive looks in Syderio's company folder list. Use Load from file only when offline."
            : $"{total} shared folder(s) loaded. {selected} selected for this PC.";

        // With no record at all, each later step shows a placeholder message and the method
        // returns before the grid refresh.
        var row = SelectedConnectionPack();
        if (row == null)
        {
            TxtWizardJoinTitle.Text = "No folder selected.";
            TxtWizardJoinInstructions.Text = "Click Refresh folder list, then tick the folders this PC must connect.";
            TxtWizardVerifyStatus.Text = "Nothing to verify yet.";
            TxtWizardDoneStatus.Text = "No folders are ready yet.";
            return;
        }

        // When the folder joins THE Flo drive (the VHDX is up and mounted), the only valid save
        // location is under it — same path on every PC. Otherwise fall back to the local storage
        // folder. Resilio records this location for the folder's whole life, so it must never point
        // at the "Q" half of a "Q + <expected subfolder>" pair.
        var joinsFloDrive = FoldersJoinAtFloDrive();
        TxtWizardJoinTitle.Text = $"{row.FolderName}  ->  appears as {row.AppearsAs}";
        if (joinsFloDrive)
        {
            TxtWizardJoinInstructions.Text =
                "1. Click Copy key here, then click Open Resilio." + Environment.NewLine +
                "2. In Resilio click the + button (top-left), then \"Enter a key or link\"." + Environment.NewLine +
                $"3. Press Ctrl+V to paste the key, then click Next." + Environment.NewLine +
                $"4. A \"Select a folder\" window opens. In the Folder box at the bottom, type exactly:  {row.LocalFolder}   (or click Copy Flo path below and paste it), then click Select Folder." + Environment.NewLine +
                "   • If Resilio says \"Selected folder is already added\": this folder is still connected at its OLD location — in Resilio's folder list right-click it, choose Disconnect (your files are KEPT on disk), then start again from step 2." + Environment.NewLine +
                "   • If it asks \"Destination folder is not empty. Add anyway?\": click Cancel — you picked the wrong folder. (Only click OK if Syderio support deliberately pre-loaded this folder.)" + Environment.NewLine +
                "5. IMPORTANT — turn on placeholders: in Resilio's folder list right-click the folder you just added, click the Selective Sync switch to On, then OK (\"All new files will be represented by placeholder files\")." + Environment.NewLine +
                $"6. Wait a minute while the file list appears, then come back here and click Connect. The folder appears as {row.AppearsAs} on every PC.";
        }
        else if (!Directory.Exists(SelectedLetter() + ":\\"))
        {
            // Reached when the drive root, such as Q:\, does not exist. The text sends the user
            // back to create the drive before connecting any folder.
            TxtWizardJoinInstructions.Text =
                $"The Flo ({DriveDisplayLetter()}) drive does not exist on this PC yet." + Environment.NewLine +
                "1. Go back to step 1 and click Create/repair the Flo drive." + Environment.NewLine +
                $"2. Come back here afterwards. This page then gives you the exact {DriveDisplayLetter()}\\{row.FolderName} path to paste into Resilio." + Environment.NewLine +
                "Connecting a folder before the drive exists puts your company files in the wrong place, and moving a connected Resilio folder afterwards is never safe.";
        }
        else
        {
            // Old-style drive present. The instructions stress typing the exact local path instead
            // of browsing to the drive letter.
            TxtWizardJoinInstructions.Text =
                "1. Click Copy key here." + Environment.NewLine +
                "2. Click Open Resilio." + Environment.NewLine +
                "3. In Resilio Sync click the + button at the top-left." + Environment.NewLine +
                "4. Click Enter a key or link." + Environment.NewLine +
                "5. Press Ctrl+V to paste the key, then click Next." + Environment.NewLine +
                $"6. The save location must be exactly {row.LocalFolder} — type or paste it, do NOT browse to the {DriveDisplayLetter()} drive (this old drive style refuses the {DriveDisplayLetter()} form and quietly adds nothing)." + Environment.NewLine +
                $"7. After adding: right-click the folder in Resilio, switch Selective Sync to On, then OK." + Environment.NewLine +
                $"8. When the folder shows in Resilio's list, come back here and click Connect. It will appear as {row.AppearsAs} for everyone.";
        }
        TxtWizardVerifyStatus.Text = $"{row.FolderName}: {row.Status} {row.LocalPathNote}";
        // Done once any record has counted files, not only the selected one.
        TxtWizardDoneStatus.Text = _connectionPackRows.Any(r => r.PlaceholderCount > 0 || r.FullFileCount > 0)
            ? "One or more folders have files locally. Use Open selected folder in FloDrive (Q:) to test normal Explorer access."
            : "Folders are not verified yet.";
        // Statuses may have changed during this refresh, so the grid is redrawn.
        GridConnectionPacks.Items.Refresh();
    }

    /// <summary>True when the branded Flo drive is the configured, verified product route.</summary>
    private bool FoldersJoinAtFloDrive()
    {
        try
        {
            var vhd = FloDriveDriveMapper.InspectVhd(SelectedLetter(), FloVhdPath());
            return FloDriveDriveMapper.FoldersJoinAtFloDrive(vhd.HasExpectedVolumeShape, FloDriveDriveMapper.IsSubstConfigured(SelectedLetter()));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps each shared-folder record's local save path pointing at the one true place:
    /// under the Flo drive when it is working, otherwise under this PC's local storage folder.
    /// </summary>
    private void UpdateConnectionPackLocalFolders()
    {
        var joinsFloDrive = FoldersJoinAtFloDrive();
        foreach (var row in _connectionPackRows)
        {
            if (joinsFloDrive)
            {
                // Inside the Flo drive the path is letter plus folder name, e.g. Q:\Accounts; the
                // expected subfolder is not used in this case.
                row.LocalFolder = $@"{SelectedLetter()}:\{row.FolderName}";
                row.LocalPathNote = "Inside the Flo drive — same path on every PC.";
            }
            else if (row.SourceKind == "Cloud")
            {
                row.LocalFolder = DeriveLocalFolderFromSubfolder(row.PackExpectedLocalFolder);
                row.LocalPathNote = "From Syderio's company folder list.";
            }
            else
            {
                row.LocalFolder = DerivePreferredLocalFolder(row.FolderName, row.PackExpectedLocalFolder);
                row.LocalPathNote = BuildLocalPathNote(row.LocalFolder, row.PackExpectedLocalFolder);
            }
            // Each row's status is re-read from disk here, so every call walks each record's
            // folder.
            row.Status = InspectConnectionFolder(row.LocalFolder).Status;
        }
        // The null-conditional allows this to run before the grid field is connected.
        GridConnectionPacks?.Items.Refresh();
    }

    private void BtnCheckProof_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the startup check, a missing pair of folders is reported in red here rather than
        // as the neutral grey "Not checked yet".
        CheckProof(showMissingAsNeutral: false);
        TxtStatus.Text = "Placeholder proof checked: " + TxtProofStatus.Text;
    }

    /// <summary>
    /// Any exception from the core check becomes a red status built by the proof counter's failure
    /// message.
    /// </summary>
    private void CheckProof(bool showMissingAsNeutral)
    {
        try
        {
            CheckProofCore(showMissingAsNeutral);
        }
        catch (Exception ex)
        {
            SetProofStatus(FloDriveProofCounter.BuildFailureMessage(ex), ok: false);
        }
    }

    /// <summary>
    /// Cases in order. Both folders missing with showMissingAsNeutral gives grey "Not checked yet".
    /// A missing local folder gives red, worded by whether the server folder exists. An empty local
    /// folder gives red. Otherwise the status is green with the counts, plus a note when the server
    /// folder was unreachable.
    /// </summary>
    private void CheckProofCore(bool showMissingAsNeutral)
    {
        var hubPath = TxtProofSource.Text.Trim();
        var localPath = TxtProofLocal.Text.Trim();
        var hubExists = Directory.Exists(hubPath);
        var localExists = Directory.Exists(localPath);

        if (!hubExists && !localExists && showMissingAsNeutral)
        {
            TxtProofStatus.Text = "Not checked yet.";
            TxtProofStatus.Foreground = new SolidColorBrush(WpfColor.FromRgb(156, 163, 175));
            return;
        }

        if (!localExists)
        {
            SetProofStatus(hubExists
                ? "Server folder exists. Local Resilio test folder not found yet."
                : "Local Resilio test folder not found yet. This is acceptable until the share is connected.", ok: false);
            return;
        }

        var files = FloDriveProofCounter.EnumerateFilesSafe(localPath)
            .Where(path => !IsResilioMetadataFile(localPath, path))
            .ToList();
        // Sizes are read from disk only, so counting never recalls placeholder files.
        var count = FloDriveProofCounter.Count(files, FloDriveProofCounter.ReadSizeFromDisk);

        if (count.TotalFiles == 0)
        {
            SetProofStatus("Local test folder exists but contains no files yet.", ok: false);
            return;
        }

        var serverNote = hubExists ? "" : " Server folder was not reachable from this PC.";
        SetProofStatus(FloDriveProofCounter.BuildMessage(count) + serverNote, ok: true);
    }

    /// <summary>
    /// Placeholders are recognised only by a .rsl or .rsls extension, in any letter case.
    /// </summary>
    private static bool IsPlaceholderFile(FileInfo file)
    {
        return file.Extension.Equals(".rsl", StringComparison.OrdinalIgnoreCase) ||
               file.Extension.Equals(".rsls", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when any segment of the path relative to the root is ".sync" in any case, e.g.
    /// root\.sync\ID or root\A\.SYNC\x.
    /// </summary>
    private static bool IsResilioMetadataFile(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        return relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Any(part => part.Equals(".sync", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Green text for ok, red otherwise.
    /// </summary>
    private void SetProofStatus(string message, bool ok)
    {
        TxtProofStatus.Text = message;
        TxtProofStatus.Foreground = ok
            ? new SolidColorBrush(WpfColor.FromRgb(34, 197, 94))
            : new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
    }

    /// <summary>
    /// Checks run in order, and each failing or declined step returns before any setting is
    /// written: backing folder, cloud hub path, cloud mode confirmation, missing hub folder,
    /// missing backup folder. Then every setting is written, the draft and folder records are
    /// saved, and the panels are refreshed.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var letter = SelectedLetter();
        var isServerRole = IsStorageHubSetup();
        var isCloudBackedHub = IsCloudBackedHubSetup();
        var hubPath = TxtStorageHub.Text.Trim();
        // IMPORTANT: hub/backup roles are role settings only. They must never switch Resilio, map Q:\, or move folders.
        var backupPath = IsSeparateBackupEnabled() ? TxtBackupTarget.Text.Trim() : "";
        var backingFolder = TxtBackingFolder.Text.Trim();
        var proofHub = TxtProofSource.Text.Trim();
        var proofLocal = TxtProofLocal.Text.Trim();

        // The backing-folder check applies only in the local role. A cloud-looking path shows a
        // message box and blocks the save.
        if (!isServerRole && !ValidateBackingFolder(showMessage: true))
        {
            TxtStatus.Text = "Settings not saved. Choose a normal local storage folder, not OneDrive, Google Drive or Dropbox.";
            return;
        }

        // A hub path that looks cloud-synced is accepted only in the hub role with cloud-backed
        // mode selected.
        if (LooksLikeCloudPath(hubPath))
        {
            if (!isServerRole || !isCloudBackedHub)
            {
                MessageBox.Show(
                    "This server folder looks like OneDrive, Google Drive, Dropbox or another cloud sync folder. Use it only on the server with Cloud-backed server mode selected.",
                    "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtStatus.Text = "Settings not saved. The server folder is cloud-backed but cloud-backed server mode is not selected.";
                return;
            }
        }

        // The confirmation is skipped for a blank hub path, which is simply saved as empty.
        if (isCloudBackedHub && !LooksLikeCloudPath(hubPath) && !string.IsNullOrWhiteSpace(hubPath))
        {
            var cloudConfirm = MessageBox.Show(
                "Cloud-backed server mode is selected, but the server folder does not look like a cloud-backed folder. Save the settings anyway?",
                "FloDrive setup", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (cloudConfirm != MessageBoxResult.Yes)
            {
                TxtStatus.Text = "Settings not saved. Cloud-backed server folder was not confirmed.";
                return;
            }
        }

        // A hub path that does not exist on this machine can still be saved after a Yes.
        if (!string.IsNullOrWhiteSpace(hubPath) && !Directory.Exists(hubPath))
        {
            var confirm = MessageBox.Show(
                "The server folder path does not exist on this machine. Save the settings anyway?",
                "FloDrive setup", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                TxtStatus.Text = "Settings not saved. The server folder path does not exist on this machine.";
                return;
            }
        }

        if (IsSeparateBackupEnabled() && !string.IsNullOrWhiteSpace(backupPath) && !Directory.Exists(backupPath))
        {
            var confirm = MessageBox.Show(
                "The backup target path does not exist on this machine. Save the settings anyway?",
                "FloDrive setup", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                TxtStatus.Text = "Settings not saved. The backup target path does not exist on this machine.";
                return;
            }
        }

        _db.SetSetting(SetupRoleKey, isServerRole ? StorageHubRole : UserNodeRole);
        _db.SetSetting(HubStorageModeKey, isCloudBackedHub ? CloudBackedHubMode : NormalHubMode);
        _db.SetSetting(DriveLetterKey, letter.ToString());
        _db.SetSetting(StorageHubKey, hubPath);
        _db.SetSetting(BackupTargetKey, backupPath);
        _db.SetSetting(BackingFolderKey, backingFolder);
        _db.SetSetting(ProofSourceKey, proofHub);
        _db.SetSetting(ProofLocalKey, proofLocal);
        _db.SetSetting(ResilioInstallerKey, TxtResilioInstallerPath.Text.Trim());
        _db.SetSetting(ResilioShareLinkKey, TxtResilioShareLink.Text.Trim());
        // Save time stored in UTC in the round-trip "O" format.
        _db.SetSetting("FloDrive.LastSavedUtc", DateTime.UtcNow.ToString("O"));
        SaveFolderDraftRows();
        SaveConnectionPackRows();

        RefreshDriveStatus();
        RefreshMappingStatus();
        RefreshResilioStatus();
        CheckProof(showMissingAsNeutral: true);
        RefreshWizardStatuses();
        TxtStatus.Text = "This PC's FloDrive settings were saved. No server folders, Resilio shares, permissions or files were changed.";
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// True if the protected production state file exists (any detail, including access
    /// denied). Lets the setup window treat a machine set up by the service as ready
    /// without the standard user having to read the protected file themselves.
    /// </summary>
    private static bool ProtectedStateFilePresent()
    {
        try
        {
            // GetAttributes throws FileNotFoundException or DirectoryNotFoundException when the
            // file is absent. Any other exception is taken to mean the file exists.
            File.GetAttributes(@"C:\ProgramData\Syderio\flodrive.json");
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch
        {
            // Access denied or another I/O error: the file exists but cannot be read.
            return true;
        }
    }

    /// <summary>
    /// Reduces the combo text to one upper-case letter. With nothing selected, the company drive
    /// letter is used.
    /// </summary>
    private char SelectedLetter()
    {
        if (CmbDriveLetter.SelectedItem is string text && !string.IsNullOrWhiteSpace(text))
            return NormaliseLetter(text);

        return CompanyDrive.Current.Letter;
    }

    private string DriveDisplayLetter()
    {
        return $"{SelectedLetter()}:";
    }

    /// <summary>
    /// A substring test after converting forward slashes. "C:/Users/a/OneDrive/Docs" and "G:\My
    /// Drive\X" match. Any folder whose name merely starts with one of these words matches too,
    /// e.g. "D:\DropboxOld". A relative path without a leading backslash before the word does not
    /// match.
    /// </summary>
    private static bool LooksLikeCloudPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var normalised = path.Replace('/', '\\');
        return normalised.Contains(@"\OneDrive", StringComparison.OrdinalIgnoreCase) ||
               normalised.Contains(@"\Google Drive", StringComparison.OrdinalIgnoreCase) ||
               normalised.Contains(@"\My Drive", StringComparison.OrdinalIgnoreCase) ||
               normalised.Contains(@"\Dropbox", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when the controls are not yet connected. In the local role, a cloud-looking
    /// path gets a red border, a bold rejection text and, when asked, a message box, and the method
    /// returns false. Otherwise the border is reset, the standing warning is shown, and it returns
    /// true.
    /// </summary>
    private bool ValidateBackingFolder(bool showMessage)
    {
        if (TxtBackingFolderWarning == null || TxtBackingFolder == null) return true;

        var value = TxtBackingFolder.Text.Trim();
        var isHub = IsStorageHubSetup();
        if (!isHub && LooksLikeCloudPath(value))
        {
            TxtBackingFolder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
            TxtBackingFolderWarning.Text = "Rejected: local PC storage cannot be inside OneDrive, Google Drive or Dropbox. Choose a normal local folder such as C:\\Prilebex or D:\\FloDriveCache.";
            TxtBackingFolderWarning.Foreground = new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
            TxtBackingFolderWarning.FontWeight = FontWeights.Bold;
            if (showMessage)
            {
                MessageBox.Show(
                    "Do not use OneDrive, Google Drive, Dropbox or another cloud sync folder for this PC's local FloDrive storage. Choose a normal local folder such as C:\\Prilebex or D:\\FloDriveCache.",
                    "FloDrive setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }

        TxtBackingFolder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(74, 74, 94));
        TxtBackingFolderWarning.Text = "Do not choose a OneDrive, Google Drive or Dropbox folder here. FloDrive will reject cloud folders for local PC storage.";
        TxtBackingFolderWarning.Foreground = new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
        TxtBackingFolderWarning.FontWeight = FontWeights.Bold;
        return true;
    }

    /// <summary>
    /// Returns the first letter found, upper-cased. For example, "q:" gives 'Q'; "1:" has no letter
    /// and falls back to the company drive letter.
    /// </summary>
    private static char NormaliseLetter(string value)
    {
        foreach (var c in value)
        {
            if (char.IsLetter(c))
                return char.ToUpperInvariant(c);
        }
        return CompanyDrive.Current.Letter;
    }

    /// <summary>
    /// Gathers the Downloads and Desktop folders and, when the company root is reachable, the
    /// company installer path. It passes them to the candidate policy and returns the first
    /// candidate that exists on disk, or an empty string. A failure while reading these folders
    /// leaves the later ones null.
    /// </summary>
    private static string FindDefaultResilioInstallerPath()
    {
        string? downloads = null;
        string? desktop = null;
        string? syderioInstaller = null;
        try
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(profile))
                downloads = Path.Combine(profile, "Downloads");
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Only offer the installer in the company root when that root is reachable.
            if (Directory.Exists(CompanyDrive.Current.RootWithSlash))
                syderioInstaller = AppConstants.FloDriveInstallerPath;
        }
        catch
        {
            // Fall through to the common setup-kit location.
        }

        var candidates = FirstRunBootstrapPolicy.ResilioInstallerCandidates(
            ResilioInstallerFileName,
            DefaultProofSource,
            AppContext.BaseDirectory,
            syderioInstaller,
            downloads,
            desktop);

        return candidates.FirstOrDefault(File.Exists) ?? "";
    }

    /// <summary>
    /// Default offline folder setup file: looked for in the setup kit, the test folder
    /// and the application folder, in that order.
    /// </summary>
    private static string FindDefaultResilioConnectionPackPath()
    {
        var candidates = new[]
        {
            Path.Combine(DefaultProofSource, "00 Setup Kit", ResilioConnectionPackFileName),
            Path.Combine(DefaultProofSource, ResilioConnectionPackFileName),
            Path.Combine(AppContext.BaseDirectory, ResilioConnectionPackFileName)
        };

        // The first of the three candidates that exists on disk wins, otherwise an empty string.
        return candidates.FirstOrDefault(File.Exists) ?? "";
    }

    /// <summary>
    /// Empty string when no default setup file is found.
    /// </summary>
    private static string LoadDefaultResilioShareLink()
    {
        var packPath = FindDefaultResilioConnectionPackPath();
        if (!string.IsNullOrWhiteSpace(packPath))
            return LoadResilioShareLinkFromPack(packPath);

        return "";
    }

    /// <summary>
    /// Empty string when the file holds no key or link line.
    /// </summary>
    private static string LoadResilioShareLinkFromPack(string path)
    {
        return LoadResilioConnectionPack(path).TryGetValue("ResilioLink", out var link) ? link : "";
    }

    /// <summary>
    /// Parses "key=value" lines into a case-insensitive map, skipping blank lines and lines
    /// starting with "#". "Link" and "Key" are stored as "ResilioLink". A line without '=' that
    /// looks like a link or key is used as the link only if none has been read yet. File read
    /// errors propagate to the caller.
    /// </summary>
    private static Dictionary<string, string> LoadResilioConnectionPack(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
            var index = line.IndexOf('=');
            // index > 0 requires a non-empty key. A line such as "=abc" falls through to the
            // bare-line test instead.
            if (index > 0)
            {
                var key = line[..index].Trim();
                var value = line[(index + 1)..].Trim();
                if (key.Equals("Link", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = "ResilioLink";
                }
                // Later duplicate keys overwrite earlier ones, so a "Link=" line after a bare key
                // line replaces it.
                values[key] = value;
            }
            else if (!values.ContainsKey("ResilioLink") && (LooksLikeLaunchableLink(line) || LooksLikeResilioKey(line)))
            {
                values["ResilioLink"] = line;
            }
        }
        return values;
    }

    /// <summary>
    /// Only values with one of these scheme prefixes count as launchable; raw keys go through
    /// LooksLikeResilioKey instead.
    /// </summary>
    private static bool LooksLikeLaunchableLink(string value)
    {
        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("btsync:", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("resilio:", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("sync:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// At least 20 characters, all letters, digits, '-', ':' or '_'. A 19-character or spaced value
    /// fails.
    /// </summary>
    private static bool LooksLikeResilioKey(string value)
    {
        return value.Length >= 20 &&
               value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == ':' || c == '_');
    }

    /// <summary>
    /// Does nothing when the path is blank or the file is missing. The working directory is the
    /// executable's own folder.
    /// </summary>
    private static void StartResilio(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory
        });
    }

    /// <summary>
    /// Starts the installer through the shell with the runas verb, which raises the Windows
    /// elevation prompt. It waits up to the timeout and turns a failed start, a timeout or a
    /// non-zero exit code into an exception.
    /// </summary>
    private static void RunInstaller(string fileName, string arguments, int timeoutMilliseconds)
    {
        // Verb only takes effect with UseShellExecute set to true.
        var startInfo = new System.Diagnostics.ProcessStartInfo(fileName)
        {
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(fileName) ?? AppContext.BaseDirectory
        };

        // Process.Start can return null with shell execution, and that case is turned into an
        // exception here.
        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start the installer.");
        if (!process.WaitForExit(timeoutMilliseconds))
            throw new TimeoutException("Resilio installer did not finish in time.");
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Resilio installer exited with code {process.ExitCode}.");
    }

    /// <summary>
    /// Last folder of the path, trailing separators ignored, e.g. "D:\Company\Projects\" gives
    /// "Projects". Blank or unparsable input gives an empty string.
    /// </summary>
    private string DeriveManagedFolderName(string hubPath)
    {
        if (string.IsNullOrWhiteSpace(hubPath)) return "";
        try
        {
            return new DirectoryInfo(hubPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Name;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Builds letter plus the path relative to the hub root, falling back to just the folder name.
    /// For example, with hub D:\Company and child D:\Company\Projects\A, the result is
    /// Q:\Projects\A; with child E:\Other\A it is Q:\A.
    /// </summary>
    private string DeriveFloPathFromHubPath(string hubPath)
    {
        if (string.IsNullOrWhiteSpace(hubPath)) return "";
        var letter = SelectedLetter();
        var relative = DeriveRelativeManagedPath(TxtStorageHub.Text.Trim(), hubPath.Trim());
        if (string.IsNullOrWhiteSpace(relative))
            relative = DeriveManagedFolderName(hubPath);
        if (string.IsNullOrWhiteSpace(relative)) return "";
        return $@"{letter}:\{relative.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}".Replace('/', '\\');
    }

    private static string DeriveRelativeManagedPath(string rootPath, string childPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(childPath)) return "";
        try
        {
            // Hub paths are usually configured as the real company root. Shared folders are then
            // company-root-relative, so keep managed paths relative to that same root instead of
            // the server's long absolute path.
            var root = rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Appending a separator makes GetFullPath treat the root as a directory before the
            // relative path is computed.
            var rootFull = Path.GetFullPath(root + Path.DirectorySeparatorChar);
            var childFull = Path.GetFullPath(childPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var relative = Path.GetRelativePath(rootFull, childFull);
            // Results outside the root return an empty string: ".", anything starting with "..",
            // or a fully qualified path (different drive), e.g. root D:\Company with child
            // D:\Other gives "..\Other".
            if (string.IsNullOrWhiteSpace(relative) || relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathFullyQualified(relative))
                return "";
            return relative;
        }
        catch
        {
            return "";
        }
    }
}

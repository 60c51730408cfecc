/*
 * Two WPF windows over the same settings store: SettingsDialog for the user's capture, reminder,
 * quiet-hours and private-chat settings, and SetupWindow for first-run name, email and projects
 * folder. SettingsDialog reads the stored values and the owner's effective capture policy once in
 * its constructor, then writes only the fields that parse and pass range checks when Save is
 * pressed. SetupWindow asks FirstSetupPolicy for its wording, which panels to show and the
 * suggested folder, then hands the entered values to FirstSetupPolicy.Save. Both windows set
 * DialogResult, so callers must open them with ShowDialog.
 */
namespace Syderio.Views;

using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Data;
using Syderio.Models;
using Syderio.Modules.TimeTracker.Views;
using Syderio.Services;

public partial class SettingsDialog : Window
{
    private readonly SyderioDatabase _db;
    /// <summary>
    /// Rebuilt from the database after every add or delete, not edited in place, so it always
    /// mirrors the stored project roots.
    /// </summary>
    private readonly ObservableCollection<ProjectRoot> _roots = new();

    public SettingsDialog(SyderioDatabase db)
    {
        InitializeComponent();
        _db = db;
        // Runs after InitializeComponent because it writes straight into the named controls.
        LoadSettings();
    }

    private void LoadSettings()
    {
        // Reminder
        string reminder = _db.GetSetting("ReminderIntervalMinutes");
        // A missing setting, "0" or any other unlisted value all select the third entry, which
        // Save writes back as "0".
        CmbReminder.SelectedIndex = reminder switch { "60" => 0, "120" => 1, _ => 2 };

        TxtIdleTimeout.Text = _db.GetSetting("IdleTimeoutMinutes") ?? "5";
        TxtCaptureInterval.Text = _db.GetSetting("CaptureIntervalSeconds") ?? "10";
        TxtSlotMinutes.Text = _db.GetSetting("SlotMinutes") ?? "15";
        // The owner's policy is what applies. When the owner has set the slot size the
        // saved value above is not what this computer will use while that policy stands,
        // so say so instead of leaving the box free to be edited and silently ignored.
        EffectiveCaptureSettings? capture = (Application.Current as App)?.EffectiveCapture;
        // Switched off is a stronger statement than a chosen slot size, so it is the one
        // that wins the note.
        if (capture is { CaptureDisabledByOwner: true })
        {
            // The boxes stay editable here, because the stored values still matter once capture is
            // switched back on.
            TxtSlotOwnerNote.Text =
                "Time capture is switched off for you (set by the owner). The values here only " +
                "apply if capture is switched back on.";
            TxtSlotOwnerNote.Visibility = Visibility.Visible;
            // If the owner has also fixed the interval, the branch below replaces this text with
            // the interval note.
            TxtCaptureIntervalOwnerNote.Text =
                "Time capture is switched off for you (set by the owner). The interval here only " +
                "applies if capture is switched back on.";
            TxtCaptureIntervalOwnerNote.Visibility = Visibility.Visible;
        }
        else if (capture is { SlotSetByOwner: true })
        {
            TxtSlotOwnerNote.Text =
                $"The owner has set your slot size to {capture.SlotMinutes} minutes " +
                $"for the whole company drive. That value is used regardless of what you enter here.";
            TxtSlotOwnerNote.Visibility = Visibility.Visible;
            TxtSlotMinutes.IsEnabled = false;
        }
        if (capture is { CaptureIntervalSetByOwner: true })
        {
            TxtCaptureIntervalOwnerNote.Text =
                $"The owner has set your capture interval to {capture.CaptureIntervalSeconds} seconds for the whole company drive. " +
                $"That value is used regardless of what you enter here.";
            TxtCaptureIntervalOwnerNote.Visibility = Visibility.Visible;
            TxtCaptureInterval.IsEnabled = false;
        }
        // And when only the conversation capture is withdrawn (not the whole of time
        // capture), the note is added to whatever is already shown.
        if (capture is { ConversationCaptureDisabledByOwner: true })
        {
            string line =
                "The owner has switched off keeping what you type into ChatGPT, Claude or Grok " +
                "on this computer, so those blocks are placed from the app name alone.";
            // Appending instead of replacing keeps a disabled-capture or fixed-interval note
            // already shown; with neither, this line stands alone.
            TxtCaptureIntervalOwnerNote.Text =
                TxtCaptureIntervalOwnerNote.Visibility == Visibility.Visible
                    ? TxtCaptureIntervalOwnerNote.Text + " " + line
                    : line;
            TxtCaptureIntervalOwnerNote.Visibility = Visibility.Visible;
        }
        TxtAddTimeThreshold.Text = _db.GetSetting("AdditionalTimeThreshold") ?? "2";

        // Conversations this computer is never to record, listed as saved.
        foreach (string privateChat in ConversationExclusions.Load(_db))
        {
            LstPrivateChats.Items.Add(privateChat);
        }

        // The tuple holds the enabled flag and the morning and evening times, even though the last
        // two names begin with chk.
        var (chkQuietEnabled, chkQuietMorning, chkQuietEvening) = QuietHoursHelper.Current;
        ChkQuietEnabled.IsChecked = chkQuietEnabled;
        // The colon is escaped because TimeSpan custom formats treat it as a literal only when
        // escaped; 7 h 30 m shows as "07:30".
        TxtQuietMorning.Text = chkQuietMorning.ToString("hh\\:mm");
        TxtQuietEvening.Text = chkQuietEvening.ToString("hh\\:mm");
    }

    private void AddRoot_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var dlg = new AddRootDialog { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // The list is reloaded from the database instead of adding the dialog's values, so ids
            // and any values the database supplies come from the stored row.
            _db.AddProjectRoot(dlg.RootPath, dlg.Marker, dlg.FixedProjectName, dlg.RootType);
            _roots.Clear();
            foreach (var r in _db.GetProjectRoots()) _roots.Add(r);
        }
    }

    private void DeleteRoot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // Only a boxed long Tag is accepted; a Tag of any other type silently does nothing.
        if (btn.Tag is long id)
        {
            _db.DeleteProjectRoot(id);
            _roots.Clear();
            foreach (var r in _db.GetProjectRoots()) _roots.Add(r);
        }
    }

    private void BtnAddPrivateChat_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtPrivateChat.Text.Trim();
        if (name.Length == 0)
        {
            return;
        }

        // Stating the same name twice should not keep two entries.
        foreach (object existing in LstPrivateChats.Items)
        {
            // Case is ignored, so "Work" and "work" count as one entry; the box is still cleared
            // so the repeat looks handled.
            if (existing is string s && string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
            {
                TxtPrivateChat.Clear();
                return;
            }
        }

        LstPrivateChats.Items.Add(name);
        TxtPrivateChat.Clear();
        // What is kept for each row is cleared when the list is saved, not here, so the
        // note says so before anything happens.
        TxtPrivateChatNote.Text = "Anything already kept for this chat is deleted when you press Save.";
        TxtPrivateChatNote.Visibility = Visibility.Visible;
    }

    private void BtnRemovePrivateChat_Click(object sender, RoutedEventArgs e)
    {
        if (LstPrivateChats.SelectedItem == null)
        {
            return;
        }
        // Removal only changes the on-screen list; nothing is stored until Save.
        LstPrivateChats.Items.Remove(LstPrivateChats.SelectedItem);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Reminder
        int reminderIdx = CmbReminder.SelectedIndex;
        // Index 2, or -1 when nothing is selected, both store "0".
        string reminderVal = reminderIdx switch { 0 => "60", 1 => "120", _ => "0" };
        _db.SetSetting("ReminderIntervalMinutes", reminderVal);

        // Each field below is written only when it parses and is in range; otherwise the stored
        // value is left as it was, with no message to the user.
        if (int.TryParse(TxtIdleTimeout.Text, out int idle) && idle > 0)
            _db.SetSetting("IdleTimeoutMinutes", idle.ToString());

        // Any whole number is accepted here and the policy's clamp decides the stored value,
        // unlike the slot size, which is dropped when it falls outside 3 to 120.
        if (int.TryParse(TxtCaptureInterval.Text, out int interval))
            _db.SetSetting("CaptureIntervalSeconds", CaptureSettingsPolicy.ClampCaptureInterval(interval).ToString());

        if (int.TryParse(TxtSlotMinutes.Text, out int slot) && slot >= 3 && slot <= 120)
            _db.SetSetting("SlotMinutes", slot.ToString());

        if (int.TryParse(TxtAddTimeThreshold.Text, out int addTime) && addTime >= 0)
            _db.SetSetting("AdditionalTimeThreshold", addTime.ToString());
        // The current values are read first so that an unreadable or out-of-range time keeps the
        // old one instead of failing the save.
        var (oldEnabled, oldMorning, oldEvening) = QuietHoursHelper.Current;
        bool quietEnabled = ChkQuietEnabled.IsChecked == true;
        // Values from zero up to but not including 24 hours pass; "07:30" is kept, while "1.02:00"
        // parses as 26 hours and falls back to the old morning time.
        var quietMorning = TimeSpan.TryParse(TxtQuietMorning.Text, out var m) && m >= TimeSpan.Zero && m < TimeSpan.FromHours(24) ? m : oldMorning;
        var quietEvening = TimeSpan.TryParse(TxtQuietEvening.Text, out var ev) && ev >= TimeSpan.Zero && ev < TimeSpan.FromHours(24) ? ev : oldEvening;
        QuietHoursHelper.Save(_db, quietEnabled, quietMorning, quietEvening);

        // The whole list is passed at once, which is when, per the note shown on adding, anything
        // kept for newly listed chats is deleted.
        ConversationExclusions.Save(
            _db,
            LstPrivateChats.Items.OfType<string>().ToList());

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

public partial class SetupWindow : Window
{
    /// <summary>
    /// Used again on Start to store the entered values.
    /// </summary>
    private readonly SyderioDatabase _db;

    /// <summary>
    /// With prilebexCompany it suggests the company projects folder, and the face decides the
    /// titles and whether the timesheet panels are shown.
    /// </summary>
    public SetupWindow(SyderioDatabase db, ProductFace face = ProductFace.SydeRio, bool prilebexCompany = true)
    {
        InitializeComponent();
        _db = db;

        // Title, texts and the start button all come from the face, so the same window serves each
        // product face.
        Title = FirstSetupPolicy.WindowTitle(face);
        TxtWelcome.Text = FirstSetupPolicy.Welcome(face);
        TxtSubtitle.Text = FirstSetupPolicy.Subtitle(face);
        BtnStart.Content = FirstSetupPolicy.StartButton(face);

        // Hidden panels still hold their default values, which Save receives unchanged.
        if (!FirstSetupPolicy.ShowTimesheetSettings(face))
        {
            PnlReminder.Visibility = Visibility.Collapsed;
            PnlIdle.Visibility = Visibility.Collapsed;
            PnlCapture.Visibility = Visibility.Collapsed;
        }

        // Suggest a projects folder under the user profile when one is present on
        // this machine.
        TxtOneDrivePath.Text = FirstSetupPolicy.SuggestProjectsFolder(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            prilebexCompany,
            Directory.Exists);

        // Load existing setup values
        string? firstName = db.GetSetting("FirstName");
        // Stored values replace the empty boxes only when they hold text, so a rerun of setup
        // shows what was entered before.
        if (!string.IsNullOrWhiteSpace(firstName)) TxtFirstName.Text = firstName;

        string? surname = db.GetSetting("Surname");
        if (!string.IsNullOrWhiteSpace(surname)) TxtSurname.Text = surname;

        string? email = db.GetSetting("Email");
        if (!string.IsNullOrWhiteSpace(email)) TxtEmail.Text = email;
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms folder picker opens at the current text, so it starts from the suggested or
        // last chosen folder.
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the folder where your project files are stored",
            SelectedPath = TxtOneDrivePath.Text
        };

        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtOneDrivePath.Text = dlg.SelectedPath;
        }
    }

    private void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order and stop at the first failure, so the name warning is shown before
        // any email warning.
        if (string.IsNullOrWhiteSpace(TxtFirstName.Text) || string.IsNullOrWhiteSpace(TxtSurname.Text))
        {
            MessageBox.Show("Please enter your name.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The only email check is the presence of an '@'.
        if (string.IsNullOrWhiteSpace(TxtEmail.Text) || !TxtEmail.Text.Contains('@'))
        {
            MessageBox.Show("Please enter a valid email address.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Values go through as raw text and the reminder index, leaving parsing and defaults to
        // FirstSetupPolicy.Save; the user profile path is passed with them.
        FirstSetupPolicy.Save(
            _db,
            new FirstSetupValues(
                TxtFirstName.Text, TxtSurname.Text, TxtEmail.Text, TxtOneDrivePath.Text,
                CmbReminder.SelectedIndex, TxtIdleTimeout.Text, TxtCaptureInterval.Text),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        DialogResult = true;
        Close();
    }
}

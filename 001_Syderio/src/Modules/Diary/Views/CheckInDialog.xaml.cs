/*
 * Collects an optional start odometer reading, validates it, and asks DiaryWriteService to check
 * in against the target id. The new visit is exposed through CreatedVisit. Input is parsed and
 * range-checked before any service call. The buttons are disabled while the call is pending and
 * re-enabled if it throws, so the user can retry.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views
{
    /// <summary>
    /// Start-of-day / at-the-gate dialog: surveyor enters start odometer and
    /// taps "Check In" to create a site visit.
    /// </summary>
    public partial class CheckInDialog : Window
    {
        /// <summary>
        /// Null until a check-in succeeds, so callers should read it only after the dialog returns
        /// true.
        /// </summary>
        public DiarySiteVisit? CreatedVisit { get; private set; }

        private readonly DiaryWriteService _write;
        private readonly Guid _targetId;
        private readonly string _siteName;

        public CheckInDialog(DiaryWriteService write, Guid targetId, string siteName)
        {
            InitializeComponent();
            _write = write;
            _targetId = targetId;
            _siteName = siteName;
            TxtSite.Text = $"You're checking in at: {siteName}";

            Loaded += (_, _) => TxtStartKm.Focus();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private async void BtnCheckIn_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only input leaves startKm null and is passed on as "no reading"
            // rather than rejected.
            double? startKm = null;
            var raw = TxtStartKm.Text?.Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                // Invariant culture is tried first with group separators disallowed, so "1234.5"
                // parses as 1234.5 and "1,234" fails there. The current-culture retry then accepts
                // local forms, e.g. "12,5" becomes 12.5 where a comma is the decimal mark.
                if (!double.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed)
                    && !double.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
                {
                    ShowError("Start km must be a number (or leave blank).");
                    return;
                }
                if (parsed < 0 || parsed > 9_999_999)
                {
                    ShowError("Start km looks off — must be between 0 and 9 999 999.");
                    return;
                }
                startKm = parsed;
            }

            // Prevents a second check-in or a cancel while the awaited call is in flight.
            BtnCheckIn.IsEnabled = false;
            BtnCancel.IsEnabled = false;
            try
            {
                CreatedVisit = await _write.CheckInAsync(_targetId, startKm);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"CheckInDialog.BtnCheckIn_Click failed: {ex.Message}");
                ShowError(ex.Message);
                BtnCheckIn.IsEnabled = true;
                BtnCancel.IsEnabled = true;
            }
        }

        private void ShowError(string message)
        {
            TxtError.Text = message;
            TxtError.Visibility = Visibility.Visible;
        }
    }
}

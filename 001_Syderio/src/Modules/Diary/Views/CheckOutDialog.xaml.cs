/*
 * Collects an optional end odometer reading for an already open visit and validates it against a
 * fixed range and the visit's recorded start km. It then asks DiaryWriteService to check out by
 * the visit's Id and exposes the updated visit through UpdatedVisit on success. Parsing and error
 * handling follow the check-in pattern: buttons are locked during the call and restored on
 * failure.
 */
using System;
using System.Globalization;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views
{
    public partial class CheckOutDialog : Window
    {
        public DiarySiteVisit? UpdatedVisit { get; private set; }

        private readonly DiaryWriteService _write;
        private readonly DiarySiteVisit _visit;
        private readonly string _siteName;

        public CheckOutDialog(DiaryWriteService write, DiarySiteVisit openVisit, string siteName)
        {
            InitializeComponent();
            _write = write;
            _visit = openVisit;
            _siteName = siteName;
            TxtSite.Text = $"You're checking out of: {siteName}";
            // Tells the user up front whether a start reading exists, since only then is the end
            // reading compared against it.
            if (openVisit.StartKm is double start)
                TxtStartKmInfo.Text = $"Start km recorded as {start:0.#}.";
            else
                TxtStartKmInfo.Text = "Start km wasn't captured for this visit.";

            Loaded += (_, _) => TxtEndKm.Focus();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private async void BtnCheckOut_Click(object sender, RoutedEventArgs e)
        {
            double? endKm = null;
            var raw = TxtEndKm.Text?.Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                // Same two-pass parse as check-in: invariant culture without group separators
                // first, then current culture.
                if (!double.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed)
                    && !double.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
                {
                    ShowError("End km must be a number (or leave blank).");
                    return;
                }
                if (parsed < 0 || parsed > 9_999_999)
                {
                    ShowError("End km looks off — must be between 0 and 9 999 999.");
                    return;
                }
                // Only applied when a start reading exists. With start 1200, an entry of 1150 is
                // rejected, while 1200 (zero distance) is accepted.
                if (_visit.StartKm is double start && parsed < start)
                {
                    ShowError($"End km ({parsed:0.#}) can't be less than start km ({start:0.#}).");
                    return;
                }
                endKm = parsed;
            }

            BtnCheckOut.IsEnabled = false;
            BtnCancel.IsEnabled = false;
            try
            {
                UpdatedVisit = await _write.CheckOutAsync(_visit.Id, endKm);
                // Setting DialogResult closes the modal dialog and reports success to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"CheckOutDialog.BtnCheckOut_Click failed: {ex.Message}");
                ShowError(ex.Message);
                BtnCheckOut.IsEnabled = true;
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

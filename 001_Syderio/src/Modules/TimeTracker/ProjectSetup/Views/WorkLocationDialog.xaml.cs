/*
 * A modal choice of whether a cloud-synced project keeps its files on the device. The caller
 * should read KeepOnDevice only when DialogResult is true. Cancel leaves KeepOnDevice at false, so
 * that value alone does not tell "online" apart from a cancel.
 */
using System.Windows;
using Syderio.Modules.TimeTracker.ProjectSetup.Services;

namespace Syderio.Modules.TimeTracker.ProjectSetup.Views
{
    public partial class WorkLocationDialog : Window
    {
        /// <summary>True when the user asked to keep the files on this device.</summary>
        public bool KeepOnDevice { get; private set; }

        public WorkLocationDialog(CloudProvider provider, string path)
        {
            InitializeComponent();
            // For CloudProvider.None, DisplayName yields "the cloud", so the text still reads as a
            // sentence.
            var name = CloudSyncDetector.DisplayName(provider);
            TxtIntro.Text =
                $"This project will be saved on {name}. {name} can stream the files from the internet " +
                "to save space — but that's slower, uses a lot of data, and Flo can't always find them " +
                "when they're not on the disk.";

            // Google Drive is the one provider given manual steps, because CanAutoKeepOnDevice is
            // false for it. This is the only place the note is made visible.
            if (provider == CloudProvider.GoogleDrive)
            {
                TxtManualNote.Text =
                    "One step needed: Google Drive won't let Flo do this automatically. After setup, right-click " +
                    "the project's folder in Google Drive and choose \"Available offline\" — just once.";
                TxtManualNote.Visibility = Visibility.Visible;
            }
        }

        private void BtnLocal_Click(object sender, RoutedEventArgs e)
        {
            KeepOnDevice = true;
            DialogResult = true;
            Close();
        }

        private void BtnOnline_Click(object sender, RoutedEventArgs e)
        {
            KeepOnDevice = false;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells the caller to abandon the choice.
            DialogResult = false;
            Close();
        }
    }
}

using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Syderio.Tools.RestoreFloDrive
{
    /// <summary>
    /// The status window of an interactive recovery. It starts the coordinator once it is shown,
    /// shows each status line, then the outcome, and closes when the user is done with it.
    /// ExitCode is 0 when recovery succeeded and 1 otherwise, as in resume-only mode.
    /// </summary>
    internal sealed class RecoveryForm : Form
    {
        private readonly RecoveryCoordinator coordinator;
        private readonly string mode;
        private readonly TextBox statusText;
        private readonly Button closeButton;

        /// <summary>Stays 1 until recovery reports success, so closing the window early counts as not recovered.</summary>
        internal int ExitCode { get; private set; }

        internal RecoveryForm(RecoveryCoordinator coordinator, string mode)
        {
            this.coordinator = coordinator;
            this.mode = mode;
            ExitCode = 1;

            Text = "Restore FloDrive";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 260);

            statusText = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(12, 12),
                Size = new Size(496, 196),
                Text = "Starting FloDrive recovery..."
            };
            closeButton = new Button
            {
                Text = "Close",
                Enabled = false,
                Location = new Point(420, 218),
                Size = new Size(88, 30)
            };
            closeButton.Click += delegate { Close(); };
            Controls.Add(statusText);
            Controls.Add(closeButton);
            AcceptButton = closeButton;
            Shown += OnShown;
        }

        private async void OnShown(object sender, EventArgs e)
        {
            RecoveryResult result;
            try
            {
                // The coordinator runs off the window's thread: some of its checks wait in place.
                result = await Task.Run(() => coordinator.RunAsync(mode, ShowStatus));
            }
            catch (Exception ex)
            {
                result = new RecoveryResult(false, "FloDrive recovery could not finish. " + ex.Message);
            }
            if (IsDisposed) return;
            ExitCode = result.Success ? 0 : 1;
            statusText.Text = result.Message;
            closeButton.Enabled = true;
            closeButton.Focus();
        }

        /// <summary>Called from the coordinator's thread; a window already closed is left alone.</summary>
        private void ShowStatus(string status)
        {
            try
            {
                BeginInvoke((Action)delegate { statusText.Text = status; });
            }
            catch (InvalidOperationException) { }
        }
    }
}

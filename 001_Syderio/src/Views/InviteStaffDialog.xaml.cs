using System;
using System.Windows;
using System.Windows.Media;
using Syderio.Services;

namespace Syderio.Views
{
    /// <summary>
    /// Invite a staff member by email. It never asks for a password: the
    /// person is added when they create their own account with this email.
    /// </summary>
    public partial class InviteStaffDialog : Window
    {
        private readonly SupabaseClient _supabase;
        private readonly Guid _tenantId;
        private readonly string _companyName;

        public InviteStaffDialog(SupabaseClient supabase, Guid tenantId, string? companyName = null)
        {
            InitializeComponent();
            _supabase = supabase;
            _tenantId = tenantId;
            // A null or blank name falls back to "your company" in the intro text. The ! only
            // silences the null warning that the check above already rules out.
            _companyName = string.IsNullOrWhiteSpace(companyName) ? "your company" : companyName!;
            TxtIntro.Text = "They'll get an email inviting them to join " + _companyName +
                            " on Syderio. When they create their account with this email, they're added automatically.";
        }

        private void Status(string msg, bool error)
        {
            TxtStatus.Foreground = error ? Brushes.IndianRed : Brushes.LightGreen;
            TxtStatus.Text = msg;
        }

        /// <summary>
        /// Close always reports true, however the dialog is left through this button.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}

/*
 * Collects a new company's name and the owner's name, prefilled from the NewCompanyScreen the
 * caller passes in, and hands them back through Answer. Create checks only that the company name
 * is not blank, showing the problem inline and staying open if it is. Otherwise it stores the
 * trimmed values and closes with true, while Cancel resets Answer and closes with false.
 */
using System.Windows;
using Syderio.Services.CompanyJoin;

namespace Syderio.Views
{
    /// <summary>
    /// Create your company. Asked for when the account has no company.
    /// </summary>
    public partial class CreateCompanyDialog : Window
    {
        /// <summary>
        /// Starts as not confirmed with empty names, which is also what the caller reads if the
        /// window is shut by its close box.
        /// </summary>
        public NewCompanyAnswer Answer { get; private set; } =
            new NewCompanyAnswer(false, "", "");

        public CreateCompanyDialog(NewCompanyScreen screen)
        {
            InitializeComponent();
            TxtTitle.Text = "Create your company";
            TxtNote.Text = "You will be the owner. You can invite your staff next.";
            LblCompany.Text = "Company name";
            LblName.Text = "Your name";
            BtnCreate.Content = "Create company";

            // The screen's suggestions may be null, so each falls back to an empty box.
            TxtCompany.Text = screen.SuggestedCompany ?? "";
            TxtName.Text = screen.SuggestedName ?? "";
            // An error from an earlier attempt is shown straight away, so the person sees why the
            // dialog came back.
            if (!string.IsNullOrWhiteSpace(screen.Error))
            {
                TxtError.Text = screen.Error;
                TxtError.Visibility = Visibility.Visible;
            }
            Loaded += (_, _) =>
            {
                Activate();
                TxtCompany.Focus();
            };
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtCompany.Text))
            {
                TxtError.Text = JoinMessages.Describe(
                    "company_name_missing", JoinContext.CreateCompany);
                TxtError.Visibility = Visibility.Visible;
                return;
            }
            // Trimming happens after the blank check, so "  Acme " is stored as "Acme". The
            // owner's name is not checked and may be empty.
            Answer = new NewCompanyAnswer(true, TxtCompany.Text.Trim(), TxtName.Text.Trim());
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Answer = new NewCompanyAnswer(false, "", "");
            DialogResult = false;
        }
    }
}

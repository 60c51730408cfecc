/*
 * Modal editor for a title: it opens with the current title fully selected, and Save copies the
 * text into NewTitle and closes with a true result.
 */
using System.Windows;

namespace Syderio.Modules.AiAssistant.Views
{
    public partial class RenameThreadDialog : Window
    {
        /// <summary>
        /// Stays null unless Save was clicked, so callers should read it only after a true dialog
        /// result.
        /// </summary>
        public string NewTitle { get; private set; }

        public RenameThreadDialog(string currentTitle)
        {
            InitializeComponent();
            TxtTitle.Text = currentTitle;
            Loaded += (_, _) => { TxtTitle.Focus(); TxtTitle.SelectAll(); };
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            NewTitle = TxtTitle.Text;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}

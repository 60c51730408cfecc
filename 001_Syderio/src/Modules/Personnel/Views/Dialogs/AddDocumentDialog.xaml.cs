/*
 * Lets the user pick one document file (PDF, JPEG, PNG or DOCX) and a category, and hands both
 * back through ChosenFilePath and ChosenCategory once OK closes the window with a true
 * DialogResult. Browse stores the full path and shows only the file name. OK will not close until
 * a path exists, and only then reads the category. Cancel closes with a false result.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WpfControls = System.Windows.Controls;
using WpfMedia = System.Windows.Media;

namespace Syderio.Modules.Personnel.Views.Dialogs
{
    public partial class AddDocumentDialog : Window
    {
        /// <summary>Full path the admin picked.</summary>
        public string? ChosenFilePath { get; private set; }

        /// <summary>Category key taken from the selected item's Tag ("other" by default).</summary>
        public string ChosenCategory { get; private set; } = "other";

        public AddDocumentDialog()
        {
            InitializeComponent();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Choose a document",
                Filter = "Documents (*.pdf;*.jpg;*.jpeg;*.png;*.docx)|*.pdf;*.jpg;*.jpeg;*.png;*.docx",
            };
            // ShowDialog returns a nullable bool, and only an explicit true counts, so cancelling
            // the picker leaves any earlier path in place.
            if (dlg.ShowDialog() == true)
            {
                ChosenFilePath = dlg.FileName;
                TxtFile.Text = Path.GetFileName(dlg.FileName);
                TxtFile.Foreground = WpfMedia.Brushes.White;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ChosenFilePath))
            {
                MessageBox.Show("Please choose a file first.",
                    "No file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // If no item is selected or the item has no Tag, the result is null and the category
            // falls back to "other".
            var tag = (CboCategory.SelectedItem as WpfControls.ComboBoxItem)?.Tag?.ToString();
            ChosenCategory = tag ?? "other";
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

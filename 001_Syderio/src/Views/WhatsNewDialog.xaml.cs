/*
 * Shows a dialog with a single OK button that closes it with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace Syderio.Views;

public partial class WhatsNewDialog : Window
{
    public WhatsNewDialog()
    {
        InitializeComponent();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}

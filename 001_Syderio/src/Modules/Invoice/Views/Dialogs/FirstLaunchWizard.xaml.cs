using System;
using System.Windows;
using Syderio.Helpers;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// Shown to an admin when the Invoice module opens until setup is finished: points at the
/// rates editor, and Finish records <c>invoice_setup_completed</c> in the personnel database so
/// the wizard is not shown again. Later leaves it to come back next time.
/// </summary>
public partial class FirstLaunchWizard : Window
{
    public FirstLaunchWizard()
    {
        InitializeComponent();
    }

    private void BtnEditRates_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new RatesEditorDialog { Owner = this };
        dlg.ShowDialog();
    }

    private void BtnFinish_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var db = new Syderio.Data.PersonnelDatabase(
                Syderio.Data.PersonnelDatabase.ResolveDefaultPath());
            db.SetMeta("invoice_setup_completed", "1");
        }
        catch (Exception ex)
        {
            Logger.Warn("FirstLaunchWizard could not record setup: " + ex.Message);
        }
        DialogResult = true;
        Close();
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

using System.Windows;
using System.Windows.Controls;
using Syderio.Data;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.FloSync.Views;

namespace Syderio.Modules.FloDrive.Views;

/// <summary>
/// The Flo drive window for a company that does not use the engineering Q: setup: the FloSync
/// page of this PC (bringing the company folders in). Where the engineering setup is allowed,
/// a button opens it as well.
/// </summary>
internal sealed class FloDriveSimpleWindow : Window
{
    public FloDriveSimpleWindow(SyderioDatabase? db, FloSyncService? floSync, bool showEngineeringSetup)
    {
        Title = "Flo drive";
        Width = 980;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel();
        if (showEngineeringSetup && db != null)
        {
            var engineering = new Button
            {
                Content = "Engineering Flo drive setup…",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10),
                Padding = new Thickness(10, 4, 10, 4),
            };
            engineering.Click += (_, _) => new FloDriveSetupWindow(db) { Owner = this }.ShowDialog();
            DockPanel.SetDock(engineering, Dock.Bottom);
            panel.Children.Add(engineering);
        }
        panel.Children.Add(new FloSyncView(floSync));
        Content = panel;
    }
}

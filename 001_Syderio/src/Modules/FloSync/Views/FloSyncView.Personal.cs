/*
 * Builds the row for one personal storage link and handles unlinking it. PersonalRow lays out four
 * columns: provider logo, name with a local-to-cloud path line, status, and an Unlink button. The
 * button calls UnlinkPersonal with the link's id. UnlinkPersonal looks the link up again, asks for
 * confirmation, calls the personal service, shows its message and reloads the personal list.
 * StorageRowVisible hides network-storage providers that have no link, no allocation and no
 * members.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

public sealed partial class FloSyncView
{
    // What appears on the Personal storage address: the link, its folder,
    // the provider and what it is doing. The only thing to do here is
    // unlink it.

    private UIElement PersonalRow(PersonalLinkView v)
    {
        // The Tag joins a fixed prefix with the link id, so each row is told apart by link rather
        // than by position.
        var row = new Grid
        {
            Margin = new Thickness(14, 8, 10, 8),
            Tag = "personal-row:" + v.Id,
            Background = Brushes.Transparent
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var logo = FloSyncStorageIcons.Create(v.Provider, 32, 26);
        logo.VerticalAlignment = VerticalAlignment.Center;
        logo.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(logo);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = v.Name,
            Foreground = DText,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = v.LocalPath + "  →  " + v.CloudPath + " in " + v.ProviderName,
            Foreground = DGrey,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = PersonalText.Describe(v)
        });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var status = new TextBlock
        {
            Text = v.Status,
            Foreground = v.Problem ? DRed : v.Syncing ? DPurpleText : DGrey,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 190,
            Margin = new Thickness(8, 0, 4, 0),
            ToolTip = v.Status
        };
        Grid.SetColumn(status, 2);
        row.Children.Add(status);

        var unlink = DarkButton("Unlink", false, 26);
        unlink.ToolTip = "Stop keeping this folder in " + v.ProviderName + ". No file is deleted.";
        unlink.Tag = "personal-unlink:" + v.Id;
        // Only the id is captured. UnlinkPersonal finds the current view again, so a link that has
        // gone by the time of the click does nothing.
        unlink.Click += (_, _) => UnlinkPersonal(v.Id);
        Grid.SetColumn(unlink, 3);
        row.Children.Add(unlink);
        return row;
    }

    internal void UnlinkPersonal(string id)
    {
        var service = _service?.Personal;
        // A missing link returns quietly, before any question is asked. The service is checked
        // only after the user agrees, so "not available" is reported after confirmation.
        var view = PersonalViewsNow().FirstOrDefault(x => x.Id == id);
        if (view is null)
        {
            return;
        }
        var ask = "Unlink “" + view.Name + "” from your " + view.ProviderName
                  + "? The files in the folder and in " + view.ProviderName + " stay as they are.";
        // When ConfirmUnlinkOverride is set it replaces the message box entirely, and its true
        // result means go ahead.
        if (!(ConfirmUnlinkOverride is not null ? ConfirmUnlinkOverride(ask) : Say(ask, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
        {
            return;
        }
        if (service is null)
        {
            ShowStorageMessage("Personal storage is not available on this PC.", true);
            return;
        }
        var result = service.Unlink(id);
        ShowStorageMessage(result.Message, !result.Ok);
        // The list is reloaded whether or not the unlink succeeded.
        UpdatePersonal();
    }

    // A provider that nothing here uses stays out of the way.
    internal static bool StorageRowVisible(CloudCopySnapshot c)
        => !CloudProviderInfo.IsNetworkStorage(c.Provider) || c.Linked || c.Allocated || c.Members > 0;
}

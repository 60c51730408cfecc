/*
 * Asks how a newly created project should be filed and reports the answer through Outcome, plus
 * Override for a custom mapping. The constructor stores the tenant default and words the prompt by
 * whether a previous project name was given. Same-structure and cancel only set Outcome and close.
 * Choosing a different structure deep-copies the tenant default and opens a second modal window
 * around a Step4MapPurposes step. Override is written only when every required purpose is bound,
 * so callers read Outcome after ShowDialog returns.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Views.Wizard;

namespace Syderio.Modules.AiAssistant.Views;

/// <summary>
/// Surfaces a project's filing structure for first-time setup. Offers two
/// paths: reuse the tenant default, or map project-specific links for this
/// project. Cancel leaves the outcome as Cancelled.
/// </summary>
public partial class NewProjectFilingDialog : Window
{
    public enum FilingChoice { Cancelled, UseTenantDefault, UseProjectOverride }

    /// <summary>
    /// Stays Cancelled unless a handler changes it, so closing the window from its frame also
    /// reports Cancelled.
    /// </summary>
    public FilingChoice Outcome { get; private set; } = FilingChoice.Cancelled;
    /// <summary>
    /// Set only together with UseProjectOverride, and then it holds the edited clone rather than
    /// the tenant default object.
    /// </summary>
    public ProjectTemplate? Override { get; private set; }

    private readonly ProjectTemplate _tenantDefault;
    private readonly string _newProjectName;
    private readonly string? _previousProjectName;
    private readonly bool _isOwner;
    private readonly string? _existingProjectRootOnDisk;

    public NewProjectFilingDialog(ProjectTemplate tenantDefault, string newProjectName,
        string? previousProjectName, bool isOwner, string? existingProjectRootOnDisk = null)
    {
        InitializeComponent();
        _tenantDefault = tenantDefault;
        _newProjectName = newProjectName;
        _previousProjectName = previousProjectName;
        _isOwner = isOwner;
        // Blank or whitespace paths become null, which sends the mapping step to the two-argument
        // Load overload.
        _existingProjectRootOnDisk = string.IsNullOrWhiteSpace(existingProjectRootOnDisk)
            ? null : existingProjectRootOnDisk;

        TxtTitle.Text = $"Filing structure for \"{newProjectName}\"";
        if (!string.IsNullOrEmpty(previousProjectName))
        {
            TxtSubtitle.Text =
                $"You last set up \"{previousProjectName}\". Use the same structure here, or pick something different?";
            TxtYesHeading.Text = $"Yes — same as \"{previousProjectName}\"";
        }
        else
        {
            TxtSubtitle.Text =
                "Use your company's default filing structure, or set this project up differently?";
            TxtYesHeading.Text = "Yes — use the company default";
        }
    }

    private void BtnSame_Click(object sender, RoutedEventArgs e)
    {
        Outcome = FilingChoice.UseTenantDefault;
        DialogResult = true;
    }

    private void BtnDifferent_Click(object sender, RoutedEventArgs e)
    {
        // Working on a copy keeps edits made in the mapping window out of the passed-in tenant
        // default when the user cancels there.
        var clone = Clone(_tenantDefault);
        clone.Starter = "ai-custom";

        var win = new Window
        {
            Title = $"Map purposes for \"{_newProjectName}\"",
            Width = 900, Height = 600, MinWidth = 760, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
        };

        var step = new Step4MapPurposes();
        if (_existingProjectRootOnDisk != null)
            step.Load(clone, _isOwner, _existingProjectRootOnDisk);
        else
            step.Load(clone, _isOwner);

        var panel = new DockPanel();
        var footer = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 62)),
            Padding = new Thickness(20, 10, 20, 10)
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var save = new Button { Content = "Save override for this project",
            Padding = new Thickness(16, 7, 16, 7), FontSize = 12, FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0), Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            Foreground = Brushes.White };
        // IsCancel lets this button and the Escape key close the mapping window with a false
        // result without a click handler.
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 6, 14, 6),
            FontSize = 12, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 94)), Foreground = Brushes.White };
        save.Click += (_, _) =>
        {
            // Save keeps the window open while any required purpose lacks a folder, and names
            // those purposes comma-separated in a message box.
            if (!step.AllRequiredBound())
            {
                var missing = string.Join(", ", step.UnboundRequired());
                MessageBox.Show(win, $"These required purposes still need a folder: {missing}.",
                    "Missing links", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Override = clone;
            Outcome = FilingChoice.UseProjectOverride;
            win.DialogResult = true;
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        footer.Child = buttons;

        panel.Children.Add(footer);
        // The footer is added first because DockPanel gives its remaining space to the last child,
        // so the step fills the window above the bottom-docked footer.
        panel.Children.Add(step);
        win.Content = panel;

        // Only a successful save closes this dialog too. Cancelling the mapping window returns
        // here with this dialog still open, so the user can choose again.
        if (win.ShowDialog() == true)
            DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Outcome = FilingChoice.Cancelled;
        DialogResult = false;
    }

    /// <summary>
    /// A JSON round trip gives a deep copy, but it carries only what System.Text.Json serializes,
    /// by default the public properties.
    /// </summary>
    private static ProjectTemplate Clone(ProjectTemplate src)
    {
        var json = JsonSerializer.Serialize(src);
        return JsonSerializer.Deserialize<ProjectTemplate>(json)!;
    }
}

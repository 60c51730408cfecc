using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views.Wizard;

/// <summary>
/// Step 3: shows the proposed template as a tree (or as the prose from the AI).
/// The user can review and adjust on the Confirm step.
/// </summary>
public partial class Step3ReviewEdit : UserControl
{
    public Step3ReviewEdit()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Render Step 2's chosen template into the TreeView (or into the prose box
    /// for ai-custom). Called by the wizard shell on Next.
    /// </summary>
    public void LoadTemplate(ProjectTemplate template)
    {
        // A null template leaves the prose box and subheading as they were and only clears the
        // tree.
        if (template == null)
        {
            Tree.ItemsSource = null;
            return;
        }

        // ai-custom: the discovery prose lives in template.Notes['claude_prose'].
        if (template.Starter == "ai-custom" &&
            template.Notes != null &&
            template.Notes.TryGetValue("claude_prose", out var proseObj))
        {
            TxtProse.Text        = proseObj?.ToString() ?? "(empty)";
            ProseFallback.Visibility = Visibility.Visible;
            TreeScroller.Visibility  = Visibility.Collapsed;
            TxtSubheading.Text   = "Flo AI's proposal (prose form — switching to a structured tree next iteration).";
            return;
        }

        ProseFallback.Visibility = Visibility.Collapsed;
        TreeScroller.Visibility  = Visibility.Visible;

        var nodes = TemplateTreeBuilder.Build(template);
        Tree.ItemsSource = nodes;

        // Starters with no label here, such as the agri and generic ones, show their raw Starter
        // string.
        var nice = template.Starter switch
        {
            "cyvenix-6-stage" => "CYVENIX 6-stage",
            "iso-19650"    => "ISO 19650 / CDE",
            "ai-custom"    => "Customised from your sample",
            _              => template.Starter,
        };
        TxtSubheading.Text = $"Starter: {nice}. This will be your company's default for every new project. You can edit it later in Settings.";
    }
}

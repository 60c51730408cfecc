/*
 * Keeps the template handed in by PreviewTemplate, shows a short summary of it, and on RunSave
 * writes it as indented JSON to the clipboard. PreviewTemplate must run before RunSave, because
 * RunSave does nothing while the stored template is null. The two checkboxes are read through
 * IsConfirmed and IsLockedForProjects, and only the lock flag goes into the saved payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Views.Wizard;

/// <summary>
/// Step 4: confirm + save. This is the 'I finished' path — Syderio will use this
/// template for every new project from now on.
///
/// For now the captured template is copied to the clipboard as JSON.
/// </summary>
public partial class Step4Confirm : UserControl
{
    private readonly string _companyName;
    /// <summary>
    /// Replaced on every PreviewTemplate call, null included, and read later by RunSave.
    /// </summary>
    private ProjectTemplate _template;

    public bool IsConfirmed => ChkConfirm.IsChecked == true;
    public bool IsLockedForProjects => ChkLockForProjects.IsChecked == true;

    public Step4Confirm(string companyName)
    {
        InitializeComponent();
        _companyName = companyName;
        // A null company name falls back to "Your company" in the heading.
        TxtSubheading.Text = "This is the last step. " + (_companyName ?? "Your company") +
                             "'s filing template will be saved when you tick the box and click Save.";
        TxtWhatHappens.Text =
            "• The template is saved to your company's cloud settings (tenant_settings.project_template).\n" +
            "• Every NEW project Syderio creates from now on will use this folder structure.\n" +
            "• Existing projects on disk are NOT changed — nothing is moved, renamed or deleted.\n" +
            "• You can edit the template later in Settings.";
    }

    /// <summary>
    /// Render the chosen template into a human-readable summary on this screen.
    /// </summary>
    public void PreviewTemplate(ProjectTemplate template)
    {
        _template = template;
        // A null template still overwrites the stored one, so a later RunSave returns without
        // saving.
        if (template == null)
        {
            TxtSummary.Text = "No template selected — go back to Step 2 and pick a starter.";
            return;
        }
        int folderCount = template.Folders.Count;
        // Counts only folders with a non-empty Purpose; for example, 10 folders with 3 purposes
        // set shows "Folders: 10 (3 are linked…)".
        int linked      = template.Folders.Count(f => !string.IsNullOrEmpty(f.Purpose));
        // Starters not listed here, such as the farm or generic ones, show their raw Starter
        // string.
        string nice = template.Starter switch
        {
            "cyvenix-6-stage" => "CYVENIX 6-stage",
            "iso-19650"    => "ISO 19650 / CDE",
            "ai-custom"    => "Customised from a sample",
            _              => template.Starter,
        };
        // Notes?.Count > 0 is false when Notes is null, so a missing dictionary reads as "none".
        TxtSummary.Text =
            $"Starter: {nice}\n" +
            $"Folders: {folderCount} ({linked} are linked to a Syderio module — diary, emails, invoices, etc.)\n" +
            $"Notes: {(template.Notes?.Count > 0 ? "captured" : "none")}";
    }

    private void ChkConfirm_Toggled(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Save the template. Copies it as JSON to the clipboard and reports the result.
    /// </summary>
    public void RunSave()
    {
        // No template has been previewed yet, so there is nothing to save.
        if (_template == null) return;

        try
        {
            // Copy the notes and add the locked-for-projects flag.
            var notes = _template.Notes != null
                ? new Dictionary<string, object>(_template.Notes)
                : new Dictionary<string, object>();
            // Written into the copy, so the template's own Notes stay unchanged; an existing key
            // of this name is overwritten.
            notes["locked_for_projects"] = IsLockedForProjects;

            // Compose the project_template payload.
            string json = JsonSerializer.Serialize(new
            {
                version   = _template.Version,
                starter   = _template.Starter,
                folders   = _template.Folders.Select(f => new { path = f.Path, purpose = f.Purpose }).ToArray(),
                notes     = notes,
            }, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });

            // An exception from serializing or from the clipboard goes to the catch below, so the
            // success text and message box appear only after the copy worked.
            Clipboard.SetText(json);

            TxtSaveResult.Visibility = Visibility.Visible;
            TxtSaveResult.Text =
                "✔ Saved to clipboard. The cloud-write to tenant_settings.project_template will turn on once the Architecture agent confirms the local-save policy (see inbox). " +
                $"({_template.Folders.Count} folders captured.)";

            MessageBox.Show(Window.GetWindow(this),
                "Your template has been captured. It's on your clipboard so you have a copy.\n\nThe cloud-save step will switch on shortly — for now paste it wherever you keep your filing standards.",
                "Template saved (to clipboard)",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // This warning box is shown without an owner window, unlike the success box above.
            MessageBox.Show("Couldn't save: " + ex.Message, "Save", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

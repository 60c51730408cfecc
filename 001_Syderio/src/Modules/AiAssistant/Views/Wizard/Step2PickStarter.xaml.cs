using System;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views.Wizard;

/// <summary>
/// Step 2 of the project-structure wizard: the starter chooser.
/// Exposes SelectedTemplate so the wizard shell can read it on Next.
/// </summary>
public partial class Step2PickStarter : UserControl
{
    private readonly FilingTemplateService _filing;
    private readonly string _companyName;

    // custom-scan state — set when the user picks "customised from a sample"
    private FilingTreeNode _aiCustomScan;
    private string _aiCustomSamplePath;
    private string _aiCustomProjectName;

    /// <summary>The ProjectTemplate currently selected by the radio card. Never null for the built-in starters.</summary>
    public ProjectTemplate SelectedTemplate { get; private set; }

    public Step2PickStarter(FilingTemplateService filing, string companyName)
    {
        InitializeComponent();

        _filing = filing;
        _companyName = companyName;
        SelectedTemplate = StarterTemplates.CyvenixSixStage();
    }

    private void OnStarterChanged(object sender, RoutedEventArgs e)
    {
        // Checked fires while InitializeComponent applies RbCyvenix's IsChecked="True", before the
        // fields are set; the constructor assigns the CYVENIX template itself, so early events are
        // skipped.
        if (!IsLoaded) return;
        if (RbCyvenix.IsChecked == true)    SelectedTemplate = StarterTemplates.CyvenixSixStage();
        else if (RbIso.IsChecked == true) SelectedTemplate = StarterTemplates.Iso19650();
        else if (RbAgri.IsChecked == true) SelectedTemplate = StarterTemplates.AgriFarm();
        else if (RbGeneric.IsChecked == true) SelectedTemplate = StarterTemplates.Generic();
        else if (RbAiCustom.IsChecked == true)
        {
            // no template until a sample folder has been scanned
            SelectedTemplate = _aiCustomScan != null ? StarterTemplates.Empty() : null;
        }
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Pick a typical project folder to use as the example",
            UseDescriptionForTitle = true,
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        _aiCustomSamplePath = dlg.SelectedPath;
        // confirm before scanning
        if (!_filing.ConfirmSampleScan(Window.GetWindow(this), _aiCustomSamplePath))
        {
            _aiCustomSamplePath = null;
            return;
        }

        _aiCustomProjectName = new System.IO.DirectoryInfo(_aiCustomSamplePath).Name;
        TxtSamplePath.Text = _aiCustomSamplePath;
        TxtSamplePath.Foreground = System.Windows.Media.Brushes.White;
        TxtScanStatus.Visibility = Visibility.Visible;
        TxtScanStatus.Text = "Reading folder names (no file names or contents)…";

        // Reads up to 6 levels deep and 1500 as the second limit; a null result means the folder
        // couldn't be read.
        _aiCustomScan = _filing.ScanFolder(_aiCustomSamplePath, 6, 1500);
        if (_aiCustomScan == null)
        {
            TxtScanStatus.Text = "Couldn't read that folder (permission denied or empty).";
            return;
        }
        // The count includes the root node itself, so a sample with two subfolders reports 3.
        var nFolders = CountFolders(_aiCustomScan);
        var nFiles = SumFiles(_aiCustomScan);
        TxtScanStatus.Text = $"Read {nFolders:N0} folders and {nFiles:N0} files. Click Next to let Flo AI propose a template.";
    }

    /// <summary>
    /// Called by the Step 2 → Step 3 transition. For cyvenix/iso/agri/generic the template
    /// is ready immediately. For 'ai-custom' we kick off the agent run and don't let the
    /// wizard advance until it returns (or fails).
    /// </summary>
    public async System.Threading.Tasks.Task<bool> EnsureTemplateReadyAsync(Window owner)
    {
        // The built-in starters need no further work, so the wizard can advance as long as a
        // template is set.
        if (RbCyvenix.IsChecked == true || RbIso.IsChecked == true ||
            RbAgri.IsChecked == true || RbGeneric.IsChecked == true) return SelectedTemplate != null;
        if (RbAiCustom.IsChecked != true) return false;
        // Both the scan result and the path are needed, because the path is stored in the template
        // notes below.
        if (_aiCustomScan == null || _aiCustomSamplePath == null)
        {
            MessageBox.Show(owner,
                "Please click Browse… and pick a sample project folder first.",
                "Pick a sample folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        TxtScanStatus.Text = "Flo AI is reading the folder names — this can take 10–20 seconds…";

        var (proseAnswer, structuredJson) = await _filing.ProposeTemplateAsync(
            _aiCustomScan, _aiCustomProjectName, _companyName, userName: "");

        // A null prose answer means failure; in that case the second value is shown as the error
        // text, not as JSON.
        if (proseAnswer == null)
        {
            TxtScanStatus.Text = "⚠ " + (structuredJson ?? "Flo AI didn't return a template.");
            return false;
        }

        // Remember the prose and the sample path; Step 3 shows the prose.
        SelectedTemplate = StarterTemplates.Empty();
        SelectedTemplate.Notes = new System.Collections.Generic.Dictionary<string, object>
        {
            ["claude_prose"]  = proseAnswer,
            ["sample_path"]   = _aiCustomSamplePath,
            ["sample_project"] = _aiCustomProjectName,
        };
        TxtScanStatus.Text = "Flo AI proposed a template — Step 3 currently shows the prose; " +
            "structured tree coming next iteration.";
        return true;
    }

    static int CountFolders(FilingTreeNode n)
    {
        int c = 1;
        foreach (var k in n.Children) c += CountFolders(k);
        return c;
    }
    static int SumFiles(FilingTreeNode n)
    {
        int s = n.FileCount;
        foreach (var k in n.Children) s += SumFiles(k);
        return s;
    }
}

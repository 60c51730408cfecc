/*
 * Lets the user choose the assistant's default AI engine and pin or unpin an engine for individual
 * projects, writing each change straight to AiProviderRegistry. The constructor shows the stored
 * default, fills the project picker and loads the override list, then sets _loaded so later radio
 * changes are saved. Pin and remove both reload the list from the registry after writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views;

/// <summary>
/// Which AI engine the assistant talks to: a window-level default (GPT or Claude) plus optional
/// per-project overrides.
/// </summary>
public partial class AiProviderDialog : Window
{
    /// <summary>
    /// Stays false during construction so the radio events raised by setting the initial default
    /// don't call SetDefault.
    /// </summary>
    private bool _loaded;

    public AiProviderDialog()
    {
        InitializeComponent();

        // Any stored default other than "claude" is shown as GPT.
        if (AiProviderRegistry.DefaultName() == "claude") RbDefClaude.IsChecked = true;
        else RbDefGpt.IsChecked = true;

        // Project picker = the shared project list.
        try
        {
            // A missing App, sync service or list leaves the picker empty; names sort
            // case-insensitively.
            foreach (var n in (Application.Current as App)?.TimesheetSync?.SharedProjectNames()
                              ?.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>())
                CmbProject.Items.Add(n);
        }
        catch { /* picker simply stays empty — the window default still applies */ }

        // Preselects the first engine so Pin always has one to read.
        CmbEngine.SelectedIndex = 0;
        LoadOverrides();
        _loaded = true;
    }

    private void Default_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;
        AiProviderRegistry.SetDefault(RbDefClaude.IsChecked == true ? "claude" : "gpt");
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        var proj = (CmbProject.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(proj))
        {
            MessageBox.Show(this, "Pick or type a project name first.", "AI engine", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var item = CmbEngine.SelectedItem as ComboBoxItem;
        // Falls back to "gpt" when no item or tag is selected.
        var eng = item?.Tag as string ?? "gpt";
        AiProviderRegistry.SetProjectOverride(proj, eng);
        CmbProject.Text = "";
        LoadOverrides();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its project name in Tag.
        if ((sender as Button)?.Tag is string proj && !string.IsNullOrWhiteSpace(proj))
        {
            // A null engine clears that project's override.
            AiProviderRegistry.SetProjectOverride(proj, null);
            LoadOverrides();
        }
    }

    private void LoadOverrides()
    {
        // Any engine other than "claude" (case-insensitive) is labelled GPT.
        var rows = AiProviderRegistry.ListProjectOverrides()
            .Select(o => new OverrideRow(o.Item1,
                string.Equals(o.Item2, "claude", StringComparison.OrdinalIgnoreCase) ? "Claude (Anthropic)" : "GPT (OpenAI)"))
            .ToList();
        LstOverrides.ItemsSource = rows;
        TxtNoOverrides.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record OverrideRow(string Project, string EngineLabel);
}

/*
 * Records extra time on a project as a percentage, a reason chosen from fixed list items, who
 * instructed it and what was done. When a sync object and a project name are given, the instructor
 * and description boxes are seeded with up to three recent values for that project. The reason
 * then defaults to a recent one, but values passed in take precedence. The result properties are
 * set only when Save passes validation, so after Cancel they keep their initial 0 and empty
 * strings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Syderio.Modules.TimeTracker.Views;

public partial class AdditionalTimeDialog : Window
{
    public double Percentage { get; private set; }
    public string Reason { get; private set; } = "";
    public string Instructor { get; private set; } = "";
    public string Description { get; private set; } = "";

    public AdditionalTimeDialog(double currentPercent, string currentReason, string currentInstructor,
        string currentDescription, string? projectName = null, Syderio.Services.TimesheetSync? sync = null)
    {
        InitializeComponent();
        // A percentage of zero or below means none is set yet, so the slider starts at 100.
        SliderPercent.Value = currentPercent > 0 ? currentPercent : 100;
        TxtPercent.Text = $"{SliderPercent.Value:F0}%";

        if (sync != null && !string.IsNullOrWhiteSpace(projectName))
        {
            var (instructorValues, reasonValues, descriptionValues) =
                sync.GetRecentAdditionalTimeValues(projectName, limit: 3);

            foreach (var value in instructorValues)
                CmbInstructor.Items.Add(value);
            // A current instructor missing from the recent values is put first so it stays
            // selectable. The check ignores case, so a case variant is not added twice.
            if (!string.IsNullOrWhiteSpace(currentInstructor)
                && !instructorValues.Contains(currentInstructor, StringComparer.OrdinalIgnoreCase))
            {
                CmbInstructor.Items.Insert(0, currentInstructor);
            }

            foreach (var value in descriptionValues)
                CmbDescription.Items.Add(value);
            if (!string.IsNullOrWhiteSpace(currentDescription)
                && !descriptionValues.Contains(currentDescription, StringComparer.OrdinalIgnoreCase))
            {
                CmbDescription.Items.Insert(0, currentDescription);
            }

            // Selects the first recent reason that matches a list item, but only while nothing is
            // selected and no current reason is given. The inner break ends the scan for that
            // reason value either way.
            foreach (var reasonValue in reasonValues)
            {
                for (int i = 0; i < CmbReason.Items.Count; i++)
                {
                    if (CmbReason.Items[i] is ComboBoxItem item
                        && item.Content?.ToString()?.Equals(reasonValue, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        if (CmbReason.SelectedIndex >= 0
                            || !string.IsNullOrWhiteSpace(currentReason))
                        {
                            break;
                        }

                        CmbReason.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        // With no current value, the text falls back to the first list item, which is then the
        // first value returned by the sync.
        if (!string.IsNullOrWhiteSpace(currentInstructor))
            CmbInstructor.Text = currentInstructor;
        else if (CmbInstructor.Items.Count > 0)
            CmbInstructor.Text = CmbInstructor.Items[0]?.ToString() ?? "";

        if (!string.IsNullOrWhiteSpace(currentDescription))
            CmbDescription.Text = currentDescription;
        else if (CmbDescription.Items.Count > 0)
            CmbDescription.Text = CmbDescription.Items[0]?.ToString() ?? "";

        // The current reason is matched exactly, with case, unlike the case-insensitive match for
        // recent reasons, and it overrides any reason chosen above.
        if (!string.IsNullOrWhiteSpace(currentReason))
        {
            for (int i = 0; i < CmbReason.Items.Count; i++)
            {
                if (CmbReason.Items[i] is ComboBoxItem item && item.Content?.ToString() == currentReason)
                {
                    CmbReason.SelectedIndex = i; break;
                }
            }
        }

        // Open dropdown on focus for easier selection
        CmbInstructor.GotFocus += (_, _) => { if (!CmbInstructor.IsDropDownOpen) CmbInstructor.IsDropDownOpen = true; };
        CmbDescription.GotFocus += (_, _) => { if (!CmbDescription.IsDropDownOpen) CmbDescription.IsDropDownOpen = true; };
    }

    private void SliderPercent_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers the slider raising its change event before TxtPercent has been
        // assigned during initialisation.
        if (TxtPercent != null)
            TxtPercent.Text = $"{SliderPercent.Value:F0}%";
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // An editable combo box's Text holds typed input as well as a picked item, so both fields
        // are trimmed and checked here.
        var instructor = (CmbInstructor.Text ?? "").Trim();
        var description = (CmbDescription.Text ?? "").Trim();

        if (string.IsNullOrWhiteSpace(instructor))
        {
            MessageBox.Show("Please enter who instructed the additional work.", "Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(description))
        {
            MessageBox.Show("Please describe what was done during the additional time.", "Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Percentage = SliderPercent.Value;
        Instructor = instructor;
        Description = description;
        // With no reason item selected, the reason is stored as "Other".
        Reason = (CmbReason.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other";
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

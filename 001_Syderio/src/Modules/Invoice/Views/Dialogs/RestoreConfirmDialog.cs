/*
 * Builds in code a three-step WPF window that must be walked through before the restore
 * confirmation. The integer _step is the only state: GoNext and GoBack change it, and
 * UpdateButtons redraws everything from it. UpdateButtons shows the matching step grid and sets
 * the Back and Next buttons' enabled state and the Next label. On step 1, Next stays disabled
 * until the text box holds RESTORE, and this is rechecked on every text change. Pressing Next on
 * step 3, where it reads Confirm, shows an information message box and closes the window without
 * running a restore.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// 3-step disaster-recovery confirmation dialog. The actual restore is
/// intentionally not performed; confirming only shows a notice. This dialog
/// walks the user through the preconditions so the user never accidentally
/// clicks Confirm.
/// </summary>
internal sealed class RestoreConfirmDialog : Window
{
    /// <summary>
    /// Row 0 holds the overlapping step grids and row 1 holds the button row.
    /// </summary>
    private readonly Grid _root;
    /// <summary>
    /// The three step grids all sit in row 0 of _root. Only the grid matching _step is Visible, and
    /// the others are Collapsed so they take no space.
    /// </summary>
    private readonly Grid _step1;
    private readonly Grid _step2;
    private readonly Grid _step3;
    private readonly TextBox _typeBox;
    private readonly Button _btnNext;
    private readonly Button _btnBack;
    /// <summary>
    /// Stays between 1 and 3. GoBack refuses to go below 1, and GoNext closes the window at 3
    /// instead of incrementing.
    /// </summary>
    private int _step = 1;

    public RestoreConfirmDialog()
    {
        Title = "Confirm Restore — Disaster Recovery";
        Width = 560;
        // Height follows whichever step grid is visible, so the window can grow or shrink as steps
        // change while the width stays 560.
        SizeToContent = SizeToContent.Height;
        Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E));
        Foreground = new SolidColorBrush(Colors.White);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        _root = new Grid { Margin = new Thickness(20) };
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Step 1
        _step1 = new Grid();
        var s1 = new StackPanel();
        s1.Children.Add(new TextBlock
        {
            Text = "Step 1 of 3 — Read this first",
            FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
            Margin = new Thickness(0, 0, 0, 12)
        });
        s1.Children.Add(new TextBlock
        {
            Text = "Restoring will UPSERT every invoice and sub-consultant payout row from the " +
                   "local backup CSV files into Supabase. Existing rows with the same id are " +
                   "overwritten. This is intended for a fresh / unrecoverable Supabase project.",
            Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        s1.Children.Add(new TextBlock
        {
            Text = "Type RESTORE in the box below to enable Next.",
            Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
            Margin = new Thickness(0, 0, 0, 4)
        });
        _typeBox = new TextBox { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(6, 4, 6, 4) };
        // Rechecks the RESTORE gate on every keystroke. The handler does nothing once _step has
        // left 1.
        _typeBox.TextChanged += (_, _) => UpdateStep1NextEnabled();
        s1.Children.Add(_typeBox);
        _step1.Children.Add(s1);

        // Step 2
        _step2 = new Grid { Visibility = Visibility.Collapsed };
        var s2 = new StackPanel();
        s2.Children.Add(new TextBlock
        {
            Text = "Step 2 of 3 — Preview",
            FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
            Margin = new Thickness(0, 0, 0, 12)
        });
        s2.Children.Add(new TextBlock
        {
            Text = "On confirmation, the restore will read all invoices.csv and " +
                   "sub_consultant_payouts.csv files under the backup root and UPSERT each " +
                   "row into Supabase using its id as the primary key. Soft-deleted rows " +
                   "(deleted_at != null) are written through verbatim.",
            Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        s2.Children.Add(new TextBlock
        {
            Text = "Run Verify on the main panel first if you want exact row counts before " +
                   "proceeding.",
            Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
            FontStyle = FontStyles.Italic,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        _step2.Children.Add(s2);

        // Step 3
        _step3 = new Grid { Visibility = Visibility.Collapsed };
        var s3 = new StackPanel();
        s3.Children.Add(new TextBlock
        {
            Text = "Step 3 of 3 — Confirm",
            FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
            Margin = new Thickness(0, 0, 0, 12)
        });
        s3.Children.Add(new TextBlock
        {
            Text = "Click Confirm to perform the restore.",
            Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        _step3.Children.Add(s3);

        // Putting all three grids in the same row makes them overlay one another, and visibility
        // alone decides which one shows.
        Grid.SetRow(_step1, 0);
        Grid.SetRow(_step2, 0);
        Grid.SetRow(_step3, 0);
        _root.Children.Add(_step1);
        _root.Children.Add(_step2);
        _root.Children.Add(_step3);

        // Buttons row
        var btnRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };

        var cancel = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(14, 6, 14, 6),
            Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x5E)),
            Foreground = new SolidColorBrush(Colors.White)
        };
        // Closes without setting DialogResult, as the step-3 path also does.
        cancel.Click += (_, _) => Close();
        DockPanel.SetDock(cancel, Dock.Left);
        btnRow.Children.Add(cancel);

        var rightStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        _btnBack = new Button
        {
            Content = "Back",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x5E)),
            Foreground = new SolidColorBrush(Colors.White),
            IsEnabled = false
        };
        _btnBack.Click += (_, _) => GoBack();
        rightStack.Children.Add(_btnBack);

        // Starts disabled; UpdateButtons at the end of the constructor recomputes this anyway.
        _btnNext = new Button
        {
            Content = "Next",
            Padding = new Thickness(14, 6, 14, 6),
            Background = new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0E)),
            Foreground = new SolidColorBrush(Colors.White),
            IsEnabled = false
        };
        _btnNext.Click += (_, _) => GoNext();
        rightStack.Children.Add(_btnNext);

        btnRow.Children.Add(rightStack);
        Grid.SetRow(btnRow, 1);
        _root.Children.Add(btnRow);

        Content = _root;
        // Applies the initial state for _step = 1: step 1 visible, Back disabled, and Next
        // disabled because the box is empty.
        UpdateButtons();
    }

    private void UpdateStep1NextEnabled()
    {
        // The comparison is ordinal and case-sensitive, so "restore" keeps Next disabled. "
        // RESTORE  " passes because of Trim, and a null Text compares as false.
        if (_step == 1)
            _btnNext.IsEnabled = string.Equals(_typeBox.Text?.Trim(), "RESTORE", StringComparison.Ordinal);
    }

    private void GoBack()
    {
        // Back is already disabled on step 1, so this guard only protects against a call made some
        // other way.
        if (_step <= 1) return;
        _step--;
        UpdateButtons();
    }

    private void GoNext()
    {
        // Step 3 is terminal: the button labelled Confirm shows the notice and closes instead of
        // advancing, so _step never reaches 4.
        if (_step == 3)
        {
            // Show a deliberate "intentionally disabled" message instead of running anything.
            MessageBox.Show(
                "Disaster recovery is built but the actual restore is intentionally not enabled " +
                "in this build.\n\nTo enable, contact Morgan.",
                "Restore disabled", MessageBoxButton.OK, MessageBoxImage.Information);
            // MessageBox.Show is modal, so the window closes only after the user dismisses the
            // notice.
            Close();
            return;
        }

        // From step 1 this runs only after Next was enabled, meaning RESTORE was typed. From step
        // 2 it moves on unconditionally.
        _step++;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Exactly one step grid is Visible for any _step from 1 to 3.
        _step1.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        _step2.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        _step3.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        _btnBack.IsEnabled = _step > 1;
        _btnNext.Content = _step == 3 ? "Confirm" : "Next";
        // Step 1 repeats the same trimmed, ordinal RESTORE test as UpdateStep1NextEnabled, so both
        // checks must stay identical. The text box keeps its text, so going Back to step 1
        // re-enables Next straight away. Steps 2 and 3 always allow moving on.
        _btnNext.IsEnabled = _step == 1
            ? string.Equals(_typeBox.Text?.Trim(), "RESTORE", StringComparison.Ordinal)
            : _step == 2 || _step == 3;
    }
}

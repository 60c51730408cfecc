/*
 * Wraps an inner text box named Box in a control whose Text property binds two-way, and shows up
 * to a filtered list of suggestions in a popup (Pop) holding a list (List). User typing flows from
 * Box into Text, raises TextEdited and refilters the list; external changes to Text are copied
 * into Box under the _syncing flag so they do not echo back as edits. Arrow keys, Enter, Escape,
 * mouse clicks and focus loss drive the popup, and every chosen suggestion ends up written into
 * Box like typed text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Syderio.Modules.FarmGent.Services;

namespace Syderio.Modules.FarmGent.Views;

// A text box with a live suggestion drop-down, filtered through
// FarmGentSuggestions.
public partial class SuggestTextBox : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(SuggestTextBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextChanged));

    /// <summary>
    /// Replacing the pool refilters the list but passes false, so a new pool can close the popup
    /// yet never opens it.
    /// </summary>
    public static readonly DependencyProperty SuggestionsProperty =
        DependencyProperty.Register("Suggestions", typeof(IEnumerable<string>), typeof(SuggestTextBox),
            new PropertyMetadata(null, (d, _) => ((SuggestTextBox)d).RefreshList(false)));

    /// <summary>
    /// Turning read-only on also closes any open popup, and RefreshList and Pick both check the
    /// flag, so no suggestion can change the text.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(SuggestTextBox),
            new PropertyMetadata(false, (d, e) =>
            {
                SuggestTextBox b = (SuggestTextBox)d;
                b.Box.IsReadOnly = (bool)e.NewValue;
                if ((bool)e.NewValue) b.Pop.IsOpen = false;
            }));

    /// <summary>
    /// Forwarded straight to Box; WPF treats 0 on a TextBox as no length limit.
    /// </summary>
    public static readonly DependencyProperty MaxLengthProperty =
        DependencyProperty.Register("MaxLength", typeof(int), typeof(SuggestTextBox),
            new PropertyMetadata(0, (d, e) => ((SuggestTextBox)d).Box.MaxLength = (int)e.NewValue));

    // Suppress TextChanged while we push a new value into the inner box.
    private bool _syncing = false;

    /// <summary>
    /// Raised only for changes that start in Box, including picks, not for values set on Text from
    /// outside.
    /// </summary>
    public event EventHandler TextEdited;

    public SuggestTextBox()
    {
        InitializeComponent();
    }

    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public IEnumerable<string> Suggestions
    {
        get { return (IEnumerable<string>)GetValue(SuggestionsProperty); }
        set { SetValue(SuggestionsProperty, value); }
    }

    public bool IsReadOnly
    {
        get { return (bool)GetValue(IsReadOnlyProperty); }
        set { SetValue(IsReadOnlyProperty, value); }
    }

    public int MaxLength
    {
        get { return (int)GetValue(MaxLengthProperty); }
        set { SetValue(MaxLengthProperty, value); }
    }

    public void FocusBox()
    {
        Box.Focus();
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        SuggestTextBox box = (SuggestTextBox)d;
        string value = (e.NewValue as string) ?? "";
        // Skipping equal values avoids resetting Box's text and caret when the change came from
        // Box_TextChanged itself.
        if (box.Box.Text == value) return;
        box._syncing = true;
        try { box.Box.Text = value; }
        finally { box._syncing = false; }
    }

    private void Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        // SetCurrentValue updates the value without replacing a binding set on Text, so two-way
        // bindings keep working.
        SetCurrentValue(TextProperty, Box.Text);
        if (TextEdited != null) TextEdited(this, EventArgs.Empty);
        RefreshList(true);
    }

    private void RefreshList(bool openIfFocused)
    {
        // A null pool becomes an empty one, which yields no matches and keeps the popup shut.
        IEnumerable<string> pool = Suggestions ?? new string[0];
        // The 6 is the limit handed to FarmGentSuggestions.FilterSuggestions.
        List<string> matches = FarmGentSuggestions.FilterSuggestions(Box.Text, pool, 6);
        List.ItemsSource = matches;
        // Clearing the selection makes Enter fall back to the first match until an arrow key picks
        // one.
        List.SelectedIndex = -1;
        if (matches.Count == 0 || IsReadOnly) Pop.IsOpen = false;
        else if (openIfFocused && Box.IsKeyboardFocusWithin) Pop.IsOpen = true;
    }

    // Arrow/Enter/Escape drive the drop-down while it's open, like a
    // native combo box; with it closed, keys pass straight through.
    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!Pop.IsOpen || List.Items.Count == 0) return;
        switch (e.Key)
        {
            case Key.Down:
                // With no selection (index -1) the first Down selects item 0; at the last item it
                // stays put.
                List.SelectedIndex = Math.Min(List.Items.Count - 1, List.SelectedIndex + 1);
                List.ScrollIntoView(List.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up:
                // Up from no selection gives Max(0, -2) = 0, so it also lands on the first item.
                List.SelectedIndex = Math.Max(0, List.SelectedIndex - 1);
                List.ScrollIntoView(List.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                Pick((List.SelectedItem ?? List.Items[0]) as string);
                e.Handled = true;
                break;
            case Key.Escape:
                Pop.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void Box_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        Pop.IsOpen = false;
    }

    private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem; clicks on padding or the scrollbar
        // find none and are ignored.
        ListBoxItem item = ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (item != null)
        {
            Pick(item.Content as string);
            e.Handled = true;
        }
    }

    private void Pick(string value)
    {
        if (string.IsNullOrEmpty(value) || IsReadOnly) return;
        Pop.IsOpen = false;
        // Setting Box.Text runs Box_TextChanged, which updates Text, raises TextEdited and
        // refilters the list.
        Box.Text = value;
        Box.CaretIndex = Box.Text.Length;
        Box.Focus();
    }
}

/*
 * Modal form that turns an EmailTaskDraft into task fields for the user to confirm. The
 * constructor shows the sender and subject as context, fills the project and assignee lists, and
 * prefills each field from the draft. The caller reads the properties after a true result. Create
 * requires a title and a project, while assignee, due date and note are optional and read as null
 * when blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views
{
    public partial class TaskFromEmailDialog : Window
    {
        public string TitleText => TxtTitle.Text.Trim();
        /// <summary>
        /// Reads the combo's Text rather than its selected item, so a name typed into an editable
        /// box is returned too.
        /// </summary>
        public string SelectedProject => string.IsNullOrWhiteSpace(CmbProject.Text) ? null : CmbProject.Text.Trim();
        public string Assignee => string.IsNullOrWhiteSpace(CmbAssignee.Text) ? null : CmbAssignee.Text.Trim();
        /// <summary>
        /// The picker's time of day is dropped, and no selection gives null.
        /// </summary>
        public DateOnly? DueDate => DpDue.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;
        public string Note => string.IsNullOrWhiteSpace(TxtNote.Text) ? null : TxtNote.Text.Trim();

        public TaskFromEmailDialog(EmailTaskDraft draft, IEnumerable<string> projects, IEnumerable<string> people)
        {
            InitializeComponent();
            TxtContext.Text = "From " + draft.SenderName + ": " + draft.EmailSubject;
            // A null list becomes an empty list, so the combo still binds.
            CmbProject.ItemsSource = projects?.ToList() ?? new System.Collections.Generic.List<string>();
            CmbAssignee.ItemsSource = people?.ToList() ?? new System.Collections.Generic.List<string>();

            TxtTitle.Text = draft.Title ?? "";
            if (!string.IsNullOrWhiteSpace(draft.ProjectName)) CmbProject.Text = draft.ProjectName;
            if (!string.IsNullOrWhiteSpace(draft.AssignedTo)) CmbAssignee.Text = draft.AssignedTo;
            // Midnight is used only to build the DateTime the picker needs, and the date itself is
            // unchanged.
            if (draft.DueDate is { } due) DpDue.SelectedDate = due.ToDateTime(TimeOnly.MinValue);
            TxtNote.Text = draft.Note ?? "";
            Loaded += (_, _) => { TxtTitle.Focus(); TxtTitle.SelectAll(); };
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TitleText))
            {
                MessageBox.Show("Please enter a task title.", "Missing title", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(SelectedProject))
            {
                MessageBox.Show("Please choose a project.", "Missing project", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}

/*
 * Asks the user which chats to clear and exposes the answer through Choice. The caller reads
 * Choice only when the dialog returns true; Cancel returns false and leaves Choice unset.
 */
using System.Windows;

namespace Syderio.Modules.AiAssistant.Views
{
    public partial class ClearChatsDialog : Window
    {
        /// <summary>
        /// Set only just before DialogResult becomes true, so after a cancel it keeps its default
        /// value.
        /// </summary>
        public ClearChoice Choice { get; private set; }

        public ClearChatsDialog(int projectCount, int chatCount)
        {
            InitializeComponent();
            TxtCounts.Text =
                $"You have {projectCount} pinned project {(projectCount == 1 ? "chat" : "chats")} " +
                $"and {chatCount} normal {(chatCount == 1 ? "chat" : "chats")}.";
            BtnChatsOnly.IsEnabled = chatCount > 0;     // nothing to clear this way
        }

        private void ChatsOnly_Click(object sender, RoutedEventArgs e)
        {
            Choice = ClearChoice.NormalChatsOnly;
            DialogResult = true;
        }

        private void Everything_Click(object sender, RoutedEventArgs e)
        {
            // Deleting everything needs a second Yes/No confirmation. Any answer other than Yes
            // returns without setting DialogResult, so the dialog stays open and the user can
            // still pick another option.
            if (System.Windows.MessageBox.Show(this,
                    "This deletes EVERYTHING — every normal chat AND every pinned project chat, including all their history. It cannot be undone.\n\nAre you absolutely sure?",
                    "Delete everything",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            Choice = ClearChoice.Everything;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}

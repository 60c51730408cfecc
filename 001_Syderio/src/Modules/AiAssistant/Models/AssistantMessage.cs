using System.ComponentModel;

namespace Syderio.Modules.AiAssistant.Models;

/// <summary>
/// One message of an Assistant conversation, a row of the assistant_messages table. Content raises
/// a change event, so a reply bubble shows the text as it streams in.
/// </summary>
public class AssistantMessage : INotifyPropertyChanged
{
    private string _content = "";

    public long Id { get; set; }
    public string ThreadId { get; set; } = "";
    public string Role { get; set; } = "";

    public string Content
    {
        get => _content;
        set
        {
            if (_content == value) return;
            _content = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Content)));
        }
    }

    public DateTime CreatedAt { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}

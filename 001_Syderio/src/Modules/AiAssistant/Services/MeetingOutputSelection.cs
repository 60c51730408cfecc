namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Which outputs a meeting should leave behind: the recording, the transcript, the minutes and
/// the summary. Two selections are equal when they choose the same outputs.
/// </summary>
public sealed record MeetingOutputSelection(bool Recording, bool Transcript, bool Minutes, bool Summary)
{
    public bool HasAnySelection => Recording || Transcript || Minutes || Summary;

    /// <summary>The chosen outputs, in the order recording, transcript, minutes, summary.</summary>
    public IReadOnlyList<MeetingOutputArtifact> SelectedArtifacts
    {
        get
        {
            var artifacts = new List<MeetingOutputArtifact>();
            if (Recording) artifacts.Add(MeetingOutputArtifact.Recording);
            if (Transcript) artifacts.Add(MeetingOutputArtifact.Transcript);
            if (Minutes) artifacts.Add(MeetingOutputArtifact.Minutes);
            if (Summary) artifacts.Add(MeetingOutputArtifact.Summary);
            return artifacts;
        }
    }
}

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// What is done with a finished meeting: its chosen outputs filed to one project, or the whole
/// meeting discarded.
/// </summary>
public sealed record MeetingOutputPlan(
    MeetingOutputPlanAction Action,
    MeetingOutputSelection Selection,
    Guid ProjectId)
{
    public bool DiscardsEntireMeeting => Action == MeetingOutputPlanAction.DiscardEntireMeeting;

    public IReadOnlyList<MeetingOutputArtifact> SelectedArtifacts => Selection.SelectedArtifacts;
}

/// <summary>Turns the choices made for a meeting into its plan.</summary>
public static class MeetingOutputPlanningService
{
    /// <summary>
    /// A plan that files the selected outputs to the project. A selection of nothing, or no
    /// project, is refused: discarding the whole meeting is its own explicit step.
    /// </summary>
    public static MeetingOutputPlan Create(MeetingOutputSelection selection, Guid projectId)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (!selection.HasAnySelection)
            throw new ArgumentException("Choose at least one output to keep, or discard the entire meeting.", nameof(selection));
        if (projectId == Guid.Empty)
            throw new ArgumentException("Choose the project the meeting belongs to.", nameof(projectId));
        return new MeetingOutputPlan(MeetingOutputPlanAction.FileSelectedArtifacts, selection, projectId);
    }
}

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// What a recorded statement is, for the purposes of a record of agreement.
    /// A statement is grouped under exactly one kind.
    /// </summary>
    public enum MeetingEvidenceKind
    {
        Fact,
        Confirmation,
        NonConfirmation,
        Question,
        Request,
        Response,
        Inability,
        Refusal,
        Proposal,
        Objection,
        Decision,
        Instruction,
        Commitment,
        Intention,
        Deadline,
        Condition,
        Risk,
        Action,
        Reservation,
        Disagreement,
    }
}

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>The kind of actor the transcript turned into.</summary>
    public enum MeetingEvidenceActorKind
    {
        /// <summary>An individual — not joined to any organisation.</summary>
        Person,

        /// <summary>A person joined to a known, confirmed organisation.</summary>
        ConfirmedParty,
    }
}

/*
 * Enumerations naming AI activity states, block outcomes, timesheet allocation results, banner
 * modes and call-family transitions; no behaviour is defined here.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public enum AiActivityState
    {
        /// <summary>
        /// Declaration order sets the underlying values, from 0 up to 7.
        /// </summary>
        Proposed,
        Verified,
        CannotTell,
        None,
        Rejected,
        Ambiguous,
        Contradicted,
        Confirmed
    }

    public enum AiBlockOutcomeKind
    {
        Allocated,
        None,
        Rejected,
        Failed,
        Suggested,
        ResolvedAi
    }

    public enum AiTimesheetAllocationStatus
    {
        NoWork,
        Succeeded,
        Failed
    }

    public enum BannerMode
    {
        VersionBump,
        DidYouKnow
    }

    internal enum CallFamilyTransitionKind
    {
        Detected,
        Ended
    }
}

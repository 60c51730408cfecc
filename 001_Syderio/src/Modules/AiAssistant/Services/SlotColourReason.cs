/*
 * Lists eighteen reasons for a slot's colour, each prefixed Green, Amber or Red. RedNone sits
 * among the amber members, so the numeric values do not fall into contiguous ranges by colour, and
 * a range test on them would misgroup.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public enum SlotColourReason
    {
        GreenOk,
        GreenRulesOnly,
        AmberLive,
        AmberFloor,
        AmberMargin,
        AmberMajority,
        AmberSoft,
        AmberUnverified,
        AmberAiUnavailable,
        AmberAmbiguous,
        AmberTrialAi,
        RedNone,
        AmberRemoteDesktopBetween,
        AmberTrialRule,
        AmberTrialCorrection,
        AmberTrialMemory,
        AmberNoAttempt,
        RedAttemptFailed,
    }
}

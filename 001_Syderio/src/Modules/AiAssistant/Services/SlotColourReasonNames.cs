
/*
 * Maps each slot colour reason to the uppercase string stored in audit rows. It also decides
 * greenness, which holds for only the two green reasons.
 */
namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Audit names for <see cref="SlotColourReason"/> and the single green test.
/// </summary>
public static class SlotColourReasonNames
{
    /// <summary>
    /// Any value not listed, including unnamed enum values, is audited as RED_NONE.
    /// </summary>
    public static string Audit(this SlotColourReason reason) => reason switch
    {
        SlotColourReason.GreenOk => "GREEN_OK",
        SlotColourReason.GreenRulesOnly => "GREEN_RULES_ONLY",
        SlotColourReason.AmberLive => "AMBER_LIVE",
        SlotColourReason.AmberFloor => "AMBER_FLOOR",
        SlotColourReason.AmberMargin => "AMBER_MARGIN",
        SlotColourReason.AmberMajority => "AMBER_MAJORITY",
        SlotColourReason.AmberSoft => "AMBER_SOFT",
        SlotColourReason.AmberUnverified => "AMBER_UNVERIFIED",
        SlotColourReason.AmberTrialAi => "AMBER_TRIAL_AI",
        SlotColourReason.AmberAiUnavailable => "AMBER_AI_UNAVAILABLE",
        SlotColourReason.AmberAmbiguous => "AMBER_AMBIGUOUS",
        SlotColourReason.AmberRemoteDesktopBetween => "AMBER_RDP_BETWEEN",
        SlotColourReason.AmberNoAttempt => "AMBER_NO_ATTEMPT",
        SlotColourReason.RedAttemptFailed => "RED_ATTEMPT_FAILED",
        _ => "RED_NONE"
    };

    /// <summary>
    /// Amber and red reasons all return false.
    /// </summary>
    public static bool IsGreen(this SlotColourReason reason)
        => reason is SlotColourReason.GreenOk or SlotColourReason.GreenRulesOnly;
}

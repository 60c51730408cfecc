/*
 * Composes the audit strings for activity captured inside a Remote Desktop session. ColourReason
 * marks a slot's colour reason as remote-derived, and Describe writes the evidence note.
 */
using System.Globalization;
using Syderio.Models;

namespace Syderio.Modules.AiAssistant.Services
{
    public static class RemoteSessionEvidencePolicy
    {
        public const string ColourReasonSuffix = "_REMOTE";
        public const string MethodEvidence = "REMOTE_SESSION_EVIDENCE";
        public const string MethodReplaced = "REMOTE_DESKTOP_REPLACED";
        public const string BasisType = "remote_session_evidence";

        public static bool IsEvidence(ActivityRecord row)
            => row.IsRemoteSessionEvidence;

        /// <summary>
        /// The suffix is appended only when the winning project came from remote-session evidence.
        /// </summary>
        public static string ColourReason(SlotColourReason reason, bool winnerFromRemoteEvidence)
            => SlotColourReasonNames.Audit(reason) + (winnerFromRemoteEvidence ? ColourReasonSuffix : "");

        public static string Describe(string? host, double evidenceMinutes, double replacedMinutes)
        {
            var invariant = CultureInfo.InvariantCulture;
            // A null or whitespace host falls back to a generic phrase; otherwise it is trimmed.
            string target = string.IsNullOrWhiteSpace(host) ? "the remote computer" : host.Trim();
            string text =
                "REMOTE_SESSION_EVIDENCE: " + evidenceMinutes.ToString("0.#", invariant) +
                " min captured on " + target + " inside the Remote Desktop session";
            // Near-zero replaced minutes omit the clause, so (host "pc", 12.5, 3) ends "on pc
            // inside the Remote Desktop session replaced 3 min of Remote Desktop."
            if (replacedMinutes > 0.000001)
                text += " replaced " + replacedMinutes.ToString("0.#", invariant) + " min of Remote Desktop";
            return text + ".";
        }
    }
}

using System;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// What a Remote Desktop client window looks like to the colour pipeline: which
    /// minutes are remote control, and whether they are neutral or remote-control only.
    /// </summary>
    public static class RemoteDesktopSlotPolicy
    {
        /// <summary>
        /// Share of the slot that other non-idle work must fill for remote control to be neutral.
        /// </summary>
        public const double OnlyShare = 0.20;

        /// <summary>The colour reason between-allocation gives.</summary>
        public const string ColourReasonBetween = "AMBER_RDP_BETWEEN";
        /// <summary>Method label for the between-allocation evidence note.</summary>
        public const string MethodBetween = "REMOTE_DESKTOP_BETWEEN";
        /// <summary>Method label for the neutral block.</summary>
        public const string MethodNeutral = "REMOTE_DESKTOP_NEUTRAL";
        /// <summary>Evidence basis type.</summary>
        public const string BasisType = "remote_desktop_between";

        // Absorbs float noise only.
        private const double Eps = 1e-6;

        /// <summary>
        /// True for a remote-desktop window: an mstsc/msrdc process, or a
        /// "Remote Desktop Connection" title or detail.
        /// </summary>
        public static bool IsRemoteDesktop(string? processName, string? windowTitle, string? detail)
        {
            var p = (processName ?? "").Trim().ToLowerInvariant();
            // The process name is trimmed and lowercased before the compare, so "MSTSC " matches
            // too.
            if (p == "mstsc" || p == "msrdc") return true;
            if ((windowTitle ?? "").Contains("Remote Desktop Connection", StringComparison.OrdinalIgnoreCase)) return true;
            return (detail ?? "").Contains("Remote Desktop Connection", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Remote control is NEUTRAL when other non-idle work fills at least
        /// <see cref="OnlyShare"/> of the slot.
        /// </summary>
        public static bool IsNeutral(double remoteMinutes, double otherNonIdleMinutes, double slotMinutes)
        {
            // Needs some remote time: with a 60-minute slot, 12 other non-idle minutes are enough
            // for neutral.
            return remoteMinutes > Eps && otherNonIdleMinutes + Eps >= OnlyShare * slotMinutes;
        }

        /// <summary>True when there is remote control and other non-idle work is below the neutral share.</summary>
        public static bool IsRemoteDesktopOnly(double remoteMinutes, double otherNonIdleMinutes, double slotMinutes)
        {
            // The exact complement of IsNeutral when remote minutes are above Eps; with none, both
            // return false.
            return remoteMinutes > Eps && otherNonIdleMinutes + Eps < OnlyShare * slotMinutes;
        }

        /// <summary>The audit reason stamped on every between-allocated row.</summary>
        public static string BetweenReason(string project)
            => "Remote Desktop between two " + project + " blocks, please confirm";
    }
}

/*
 * Defines an immutable positional record holding one group's detail values; callers may omit the
 * trailing parameters, which default to 0, null or false.
 */
using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Two instances are equal only when every member matches, and Quotes counts as matching only
    /// when both hold the same list object, not equal contents.
    /// </summary>
    public sealed record AiGroupDetail(int Group, string App, string Signal, double Minutes, string ResolvedProject,
        bool NonDiscriminating, string ProposedProject, IReadOnlyList<string> Quotes, string Reason,
        bool? BasisNamesProject, bool? VerifierAgreed, string VerifierQuote, string Note,
        int Rank = 0, string Identity = null, string Tier = null, string Method = null, bool? QuoteFound = null,
        bool CountedForWinner = false, string RemoteHost = null);
}

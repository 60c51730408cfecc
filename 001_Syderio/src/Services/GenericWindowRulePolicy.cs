namespace Syderio.Services
{
    /// <summary>
    /// The posture of the retired generic window rules.
    /// </summary>
    public static class GenericWindowRulePolicy
    {
        /// <summary>
        /// The reason recorded when a generic window rule is retired.
        /// </summary>
        public const string RetireReason = "Generic window rule retired 2026-10-06";
    }
}

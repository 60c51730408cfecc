using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Result of a read against flo-index.sqlite. A blank Error means the
    /// read succeeded and Items is complete.
    /// </summary>
    public sealed record FloIndexReadResult<T>(IReadOnlyList<T> Items, string? Error)
    {
        /// <summary>
        /// Whitespace counts as blank, so an Error holding only spaces still means success.
        /// </summary>
        public bool Success => string.IsNullOrWhiteSpace(Error);
    }
}

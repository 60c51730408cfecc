/*
 * Holds the result of a VHD compaction: exit code, outcome, message, and byte counts before and
 * after.
 */
using Microsoft.Win32.SafeHandles;

namespace Syderio.Shared
{
    public sealed class FloVhdCompactResult
    {
        public int ExitCode { get; set; }
        public string Outcome { get; set; }
        public string Message { get; set; }
        public long BytesBefore { get; set; }
        public long BytesAfter { get; set; }
    }
}

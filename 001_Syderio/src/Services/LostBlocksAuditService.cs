/*
 * Immutable records describe one audited time block and a summary of row counts, minutes and two
 * file paths.
 */
namespace Syderio.Services;

public sealed record LostBlockRow(string Date, string Start, string End, string ProjectBefore, string ConfidenceBefore, string EventUtc, string EventSource, string Change, string ProjectNow, bool RebookedByPerson, int Minutes);
public sealed record LostBlocksAuditResult(string Status, int Rows, int Minutes, int RebookedRows, string LocalFile, string SharedFile);

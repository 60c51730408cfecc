#nullable disable
namespace Syderio.Services;

/// <summary>Outcome of a <see cref="RedOnBookedResend"/> run.</summary>
public sealed record RedOnBookedResendResult(
    string Status,
    int DaysResent,
    int DaysLeft,
    int DaysFailed,
    string BackupFolder,
    string ReportPath);

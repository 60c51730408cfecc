/*
 * Declares a cloud contract for reading the user's own rows within a date range, mapping project
 * names to cloud keys and upserting time blocks, plus a record of recovery file, row, push and
 * hour counts.
 */
using Syderio.Models;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio.Services;

public interface IRecoveryCloud
{
    Task<IReadOnlyList<RecoveryCloudRow>> GetOwnRowsAsync(DateTime from, DateTime to);
    string CloudProjectKey(string projectName);
    Task<RecoveryCloudPushResult> UpsertRecoveryRowsAsync(IReadOnlyList<TimeBlock> blocks);
    /// <summary>Whether the live project list has arrived; ready by default.</summary>
    bool ProjectListReady => true;
}

public sealed record TimesheetRecoveryResult(string Status, int BackedUpFiles, int CsvRowsAdded, int CloudOnlyRows, int CloudRowsPushed, int CloudRowsRejected, double HoursAdded, IReadOnlyDictionary<string, double> HoursByMonthAndProject);

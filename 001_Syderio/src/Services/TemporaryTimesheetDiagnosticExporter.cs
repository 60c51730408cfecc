using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// A plain-text snapshot of what this computer's timesheet looks like, for support while a
/// timesheet problem is being looked into: the data folder in use, the state of the shared data
/// files, and the last two weeks of blocks per day from the local database. Written on this
/// computer and to the shared diagnostics folder shortly after start-up and then every ten
/// minutes. Read-only: it never changes the database or the timesheets.
/// </summary>
public sealed class TemporaryTimesheetDiagnosticExporter : IDisposable
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(10);
    public const int DaysShown = 14;

    private readonly string _database, _user, _machine, _localRoot;
    private readonly string? _sharedRoot;
    private readonly Func<SharedDataStatus?> _sharedData;
    private readonly Func<DataFolderStatus?> _dataFolder;
    private Timer? _timer;
    private int _running;
    private volatile bool _disposed;

    public TemporaryTimesheetDiagnosticExporter(
        string database, string user, string? machine, string? localRoot, string? sharedRoot,
        Func<SharedDataStatus?> sharedData, Func<DataFolderStatus?> dataFolder)
    {
        _database = database;
        _user = string.IsNullOrWhiteSpace(user) ? "unknown" : user.Trim();
        _machine = machine ?? Environment.MachineName;
        _localRoot = localRoot ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Syderio", "Timesheet Diagnostics");
        _sharedRoot = sharedRoot;
        _sharedData = sharedData;
        _dataFolder = dataFolder;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _timer ??= new Timer(_ => ExportNow(), null, TimeSpan.FromMinutes(1), Every);
    }

    /// <summary>Writes the snapshot now; true when the shared copy was written too.</summary>
    public bool ExportNow()
    {
        if (_disposed || Interlocked.Exchange(ref _running, 1) == 1) return false;
        try
        {
            string text = Build(DateTime.Now);
            string name = Safe(_user) + "-" + Safe(_machine) + ".txt";
            Directory.CreateDirectory(_localRoot);
            string local = Path.Combine(_localRoot, name);
            File.WriteAllText(local, text, Encoding.UTF8);
            string? shared = _sharedRoot;
            if (shared == null)
            {
                try { shared = AppConstants.SharedDataPath("Timesheet Diagnostics"); }
                catch { return false; }
            }
            Directory.CreateDirectory(shared);
            File.Copy(local, Path.Combine(shared, name), overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            Logger.Info("[TimesheetDiagnostics] the snapshot was not written: " + ex.Message);
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>The snapshot text for the days up to <paramref name="now"/>.</summary>
    public string Build(DateTime now)
    {
        var text = new StringBuilder();
        text.AppendLine("Timesheet diagnostics (temporary, for support; not a timesheet)");
        text.AppendLine("Written: " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        text.AppendLine("Person: " + _user + "  Computer: " + _machine);
        text.AppendLine("Database: " + _database);

        DataFolderStatus? folder = _dataFolder();
        text.AppendLine(folder == null
            ? "Data folder: not known yet"
            : $"Data folder: {folder.Path ?? "(none)"} ({(folder.IsCanonical ? "the company folder" : "not the company folder")}, from {folder.Source})");

        SharedDataStatus? shared = _sharedData();
        if (shared == null)
        {
            text.AppendLine("Shared data: not loaded yet");
        }
        else
        {
            text.AppendLine($"Shared data: {shared.SharedProjectCount} projects, {shared.AssignedProjectCount} assigned, last load "
                + (shared.LastLoadUtc?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "never")
                + " UTC (" + shared.LastReloadReason + ")");
            foreach (var file in shared.All)
                text.AppendLine($"  {file.FileName}: {(file.Succeeded ? "read" : "failed")} from {file.Source}"
                    + (file.IsStale ? ", stale" : "") + (file.Error == null ? "" : ", " + file.Error));
        }

        text.AppendLine("Day        Blocks  Booked min  Idle min  Unconfirmed");
        foreach (var day in Days(now.Date))
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}  {1,6}  {2,10}  {3,8}  {4,11}",
                day.Date, day.Blocks, day.Booked, day.Idle, day.Unconfirmed));
        return text.ToString();
    }

    private sealed record DayLine(string Date, int Blocks, int Booked, int Idle, int Unconfirmed);

    private List<DayLine> Days(DateTime today)
    {
        string from = today.AddDays(-(DaysShown - 1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var days = new SortedDictionary<string, DayLine>(StringComparer.Ordinal);
        if (!File.Exists(_database)) return days.Values.ToList();
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _database,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Date, StartTime, EndTime, IsIdle, IsConfirmed FROM TimeBlocks WHERE Date >= @from";
        cmd.Parameters.AddWithValue("@from", from);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string date = r.GetString(0);
            int minutes = BlockTime.TryParse(r.GetString(1), out var s, null) && BlockTime.TryParse(r.GetString(2), out var e, null) && e > s
                ? (int)Math.Round((e - s).TotalMinutes) : 0;
            bool idle = !r.IsDBNull(3) && r.GetInt64(3) != 0;
            bool confirmed = !r.IsDBNull(4) && r.GetInt64(4) != 0;
            days.TryGetValue(date, out var line);
            line ??= new DayLine(date, 0, 0, 0, 0);
            days[date] = line with
            {
                Blocks = line.Blocks + 1,
                Booked = line.Booked + (idle ? 0 : minutes),
                Idle = line.Idle + (idle ? minutes : 0),
                Unconfirmed = line.Unconfirmed + (confirmed ? 0 : 1),
            };
        }
        return days.Values.ToList();
    }

    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
    }
}

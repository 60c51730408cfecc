/*
 * Reads an employees CSV and upserts each row into the local people table, keyed by email. The
 * constructor fixes the file path once, so every SyncFromCsv call reads that same file. Each sync
 * skips blank lines and the header, writes one upsert per usable row, and then stamps a meta
 * timestamp.
 */
using System;
using System.IO;
using System.Linq;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// One-way seed: Global\employees.csv → local people table.
/// Read-only bridge — nothing is written back to the CSV.
/// </summary>
public sealed class EmployeeBridge
{
    private readonly PersonnelDatabase _db;
    /// <summary>
    /// Taken from SyderioDataLocations when it gives a path; otherwise the fallback is
    /// timesheetsFolder\Global\employees.csv.
    /// </summary>
    private readonly string _employeesCsvPath;

    public EmployeeBridge(PersonnelDatabase db, string timesheetsFolder)
    {
        _db = db;
        // Shared Global/employees.csv with a fallback under the timesheets folder.
        _employeesCsvPath = SyderioDataLocations.ForDataFolder(timesheetsFolder)
                                ?.ReadPath(Path.Combine("Global", "employees.csv"))
                          ?? Path.Combine(timesheetsFolder, "Global", "employees.csv");
    }

    /// Reads employees.csv + upserts into people. Idempotent (INSERT OR UPDATE by email).
    /// Returns the number of rows touched.
    public int SyncFromCsv()
    {
        if (!File.Exists(_employeesCsvPath))
        {
            Logger.Warn($"employees.csv not found at {_employeesCsvPath}; skipping seed.");
            return 0;
        }

        // Blank lines are dropped before the length check, so a header followed only by blank
        // lines still returns 0.
        var lines = File.ReadAllLines(_employeesCsvPath).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        // With fewer than two lines left there are no data rows, and the meta timestamp is not
        // written.
        if (lines.Length < 2) return 0;

        // Expected columns: Name,Email,Department,Job Titles,Active
        // Email is the natural key; Name may change without invalidating the row.
        int touched = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            // The line is split on every comma; columns beyond the fifth are ignored.
            var fields = lines[i].Split(',');
            if (fields.Length < 5) continue;

            var name  = fields[0].Trim();
            var email = fields[1].Trim();
            if (string.IsNullOrEmpty(email)) continue;

            var dept     = fields[2].Trim();
            var jobTitle = fields[3].Trim();
            // Only "Yes" in any letter case gives 1; "Y", "true" or an empty field give 0.
            var active   = fields[4].Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            using var cmd = _db.Connection.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO people (email, name, department, job_title, active, created_at, updated_at)
                VALUES ($email, $name, $dept, $title, $active, $now, $now)
                ON CONFLICT(email) DO UPDATE SET
                    name = excluded.name,
                    department = excluded.department,
                    job_title = excluded.job_title,
                    active = excluded.active,
                    updated_at = excluded.updated_at;
            ";
            cmd.Parameters.AddWithValue("$email", email);
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$dept", dept);
            cmd.Parameters.AddWithValue("$title", jobTitle);
            cmd.Parameters.AddWithValue("$active", active);
            // One timestamp fills both created_at and updated_at; on conflict the SET list leaves
            // created_at unchanged.
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
            if (cmd.ExecuteNonQuery() > 0) touched++;
        }

        // Written after the loop even when touched is 0, but never on the early returns above.
        _db.SetMeta("last_seeded_from_employees_csv", DateTime.UtcNow.ToString("o"));
        Logger.Info($"EmployeeBridge: synced {touched} rows from {_employeesCsvPath}");
        return touched;
    }
}

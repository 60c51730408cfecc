using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Finds personnel names that appear in human-entered location data
/// (monthly timesheet CSVs, legacy historic_hours) but are missing
/// from flo_data.db:people. Use this to seed the People table after
/// a fresh install or on any workstation whose flo_data.db is new
/// enough to lack the historical names.
///
/// What it does:
///   1. Enumerates existing person folders the same way the invoice
///      autofill does (TimesheetSync.GetAllPersonFolders).
///   2. Loads every timesheet row for each employee from the monthly
///      FLEX CSVs (all dates from 2000-01-01 to today).
///   3. Loads the legacy historic_hours table, which can also mention
///      names that have no CSV footprint (longterm static rows).
///   4. Diffs the union against flo_data.db:people and emits any names
///      not present.
///
/// What it does NOT do:
///   - Insert rows automatically. The caller decides what to mark as
///     Active/Archived and where their email comes from. Inserting a
///     placeholder email based on the name would lock the operator
///     into whatever scheme we invented; better to surface the gap
///     and let the operator confirm.
///
/// Use:
///   var discovery = new HistoricPersonnelDiscovery();
///   List<HistoricPersonnelDiscovery.DiscoveredPerson> missing =
///       discovery.ScanForUnknownNames(App.Sync, App.PersonnelDb);
///
///   Each entry carries the name, a first-appearance date, and an
///   ImpliedActive flag that is always false; the caller decides.
/// </summary>
public sealed class HistoricPersonnelDiscovery
{
    /// <summary>
    /// One row of the scan result; the caller decides whether and how to add it to the roster.
    /// </summary>
    public class DiscoveredPerson
    {
        public string   Name        { get; set; } = "";
        public DateTime FirstSeen   { get; set; }
        /// <summary>
        /// ScanForUnknownNames always sets this to false.
        /// </summary>
        public bool     ImpliedActive { get; set; }
    }

    /// <summary>
    /// Each source is read in its own try block, so a failure in one is logged and the scan
    /// continues with the others. If the roster query fails, known stays empty and every discovered
    /// name is returned.
    /// </summary>
    public List<DiscoveredPerson> ScanForUnknownNames(
        TimesheetSync sync,
        PersonnelDatabase pdb)
    {
        // 1. Names already in flo_data.db:people.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cmd = pdb.Connection.CreateCommand();
            cmd.CommandText = "SELECT name FROM people";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                if (!rdr.IsDBNull(0))
                {
                    // Names are trimmed and compared case-insensitively, so " Ana Li" in people
                    // matches "ana li" from a folder.
                    var n = rdr.GetString(0).Trim();
                    if (n.Length > 0) known.Add(n);
                }
            }
        }
        catch (Exception ex) { Logger.Warn($"HistoricPersonnelDiscovery: known-names query failed: {ex.Message}"); }

        // 2. Person folders from the monthly timesheet CSVs, each with
        //    the date of its earliest timesheet entry.
        var discovered = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var folder in sync.GetAllPersonFolders())
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;

                // Pull everything from a long-ago floor through "today".
                var entries = sync.GetTimeEntries(
                    folder,
                    new DateTime(2000, 1, 1),
                    DateTime.Today);

                // Stays null when a folder has no dated entries; the folder is then recorded with
                // DateTime.MinValue, so names without rows are still reported.
                DateTime? earliest = null;
                foreach (var e in entries)
                {
                    // Entries with a default date are skipped so they cannot pull earliest down to
                    // MinValue.
                    if (e.Date == default) continue;
                    if (earliest is null || e.Date < earliest) earliest = e.Date;
                }
                AddOrKeepEarliest(discovered, folder, earliest ?? DateTime.MinValue);
            }
        }
        catch (Exception ex) { Logger.Warn($"HistoricPersonnelDiscovery: monthly CSV scan failed: {ex.Message}"); }

        // 3. Legacy historic_hours.
        try
        {
            foreach (var h in sync.LoadHistoricHours())
            {
                if (string.IsNullOrWhiteSpace(h.Employee)) continue;
                // A historic_hours row can lower the date found from the CSVs for the same name,
                // because the earlier date is kept.
                AddOrKeepEarliest(discovered, h.Employee.Trim(), h.AsOfDate);
            }
        }
        catch (Exception ex) { Logger.Warn($"HistoricPersonnelDiscovery: historic_hours scan failed: {ex.Message}"); }

        // 4. Diff against existing roster.
        return discovered
            .Where(kv => !known.Contains(kv.Key))
            .Select(kv => new DiscoveredPerson
            {
                Name          = kv.Key,
                FirstSeen     = kv.Value,
                ImpliedActive = false, // editor decides after listing
            })
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Optional helper: write discovered names to flo_data.db:people
    /// as Archived placeholder rows so they appear in the picker and
    /// can be edited later. Emails are generated as
    /// `archived-{slug}@syderio.local` so the operator can recognise
    /// the placeholder.
    /// </summary>
    public int AddDiscoveredAsArchived(
        IEnumerable<DiscoveredPerson> people,
        PersonnelDatabase pdb)
    {
        // Counts only rows actually inserted; a name whose email already exists affects zero rows
        // and is not counted.
        int added = 0;
        // One timestamp is shared by every row in this batch, for both created_at and updated_at.
        var stamp = DateTime.UtcNow.ToString("o");
        foreach (var p in people)
        {
            if (string.IsNullOrWhiteSpace(p.Name)) continue;
            var slug = Slugify(p.Name);
            // A name with no letters or digits slugs to empty and is skipped rather than getting a
            // bare "archived-@" email.
            if (slug.Length == 0) continue;

            // Two names with the same slug, such as "Ana Li" and "ana-li", get the same email, so
            // only the first is inserted.
            var email = $"archived-{slug}@syderio.local";
            try
            {
                using var cmd = pdb.Connection.CreateCommand();
                cmd.CommandText = @"
                    INSERT INTO people (email, name, start_date, active, created_at, updated_at)
                    VALUES ($email, $name, $start, 0, $now, $now)
                    ON CONFLICT(email) DO NOTHING;";
                cmd.Parameters.AddWithValue("$email", email);
                cmd.Parameters.AddWithValue("$name",  p.Name);
                // A MinValue FirstSeen, which marks a folder with no dated entries, is stored as
                // NULL start_date instead of 0001-01-01.
                cmd.Parameters.AddWithValue("$start", p.FirstSeen == default ? (object)DBNull.Value : p.FirstSeen.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("$now",   stamp);
                if (cmd.ExecuteNonQuery() > 0) added++;
            }
            catch (Exception ex)
            {
                Logger.Warn($"HistoricPersonnelDiscovery: insert failed for '{p.Name}': {ex.Message}");
            }
        }
        return added;
    }

    // ─── helpers ──────────────────────────────────────────────────────

    private static void AddOrKeepEarliest(Dictionary<string, DateTime> map, string name, DateTime when)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var key = name.Trim();
        if (key.Length == 0) return;
        // A stored MinValue counts as "no date yet", so any later real date replaces it.
        if (!map.TryGetValue(key, out var existing)
            || when < existing
            || existing == default)
        {
            // Don't let a sentinel DateTime.MinValue overwrite a real date.
            if (when == default && map.ContainsKey(key)) return;
            map[key] = when;
        }
    }

    /// <summary>
    /// Lowercases letters and digits and collapses each run of other characters into one dash, with
    /// none leading or trailing. For example, "  O'Neil, Sam " becomes "o-neil-sam".
    /// </summary>
    private static string Slugify(string name)
    {
        var sb = new StringBuilder(name.Length);
        bool lastWasDash = false;
        foreach (var ch in name)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
                lastWasDash = false;
            }
            else if (!lastWasDash && sb.Length > 0)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }
        // Strip trailing dash, if any.
        if (sb.Length > 0 && sb[^1] == '-') sb.Length -= 1;
        return sb.ToString();
    }
}

/*
 * Reads and writes the personnel SQLite database through the connection held by a
 * PersonnelDatabase. It covers a name-to-email lookup, the cost and chargeout rates in force on a
 * date, appending dated salary and chargeout rows, and a bulk recompute of cost rates. Each rate
 * lookup takes the newest history row whose effective_from is on or before the requested day. The
 * email overload of GetRatesAt resolves the person id and then defers to the id overload. Both
 * Upsert methods run a plain INSERT, so each call adds a new history row.
 */
using System;
using Syderio.Data;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Resolves people from personnel.db and tracks rate history.
/// Used when adding an employee to an invoice line.
/// </summary>
public sealed class PersonnelService
{
    /// <summary>
    /// The connection belongs to the PersonnelDatabase; each method here creates and disposes its
    /// own command but leaves the connection open.
    /// </summary>
    private readonly PersonnelDatabase _db;

    public PersonnelService(PersonnelDatabase db) => _db = db;

    /// <summary>Look up a person's email by their name (exact match, case-insensitive).</summary>
    public string? LookupEmailByName(string name)
    {
        // Null or blank names return null without querying; otherwise the trimmed name is compared
        // with LOWER on both sides.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var trimmed = name.Trim();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT email FROM people WHERE LOWER(name) = LOWER($n) LIMIT 1";
        cmd.Parameters.AddWithValue("$n", trimmed);
        // ExecuteScalar gives null when no row matches, and the as-cast also turns a NULL email
        // (DBNull) into null.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Get the rate (effective on the given date) for a person by email.</summary>
    public (decimal? CostRate, decimal? ChargeoutRate) GetRatesAt(string email, DateTime asOf)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT id FROM people WHERE email = $e";
        cmd.Parameters.AddWithValue("$e", email);
        var idObj = cmd.ExecuteScalar();
        // An unknown email yields both rates null rather than throwing.
        if (idObj == null) return (null, null);
        return GetRatesAt(Convert.ToInt32(idObj), asOf);
    }

    /// <summary>Get the cost + chargeout rates effective on a given date for a person.</summary>
    public (decimal? CostRate, decimal? ChargeoutRate) GetRatesAt(int personId, DateTime asOf)
    {
        decimal? costRate = null;
        decimal? chargeoutRate = null;

        // Cost rate from salary_history (latest <= date)
        using (var cmd = _db.Connection.CreateCommand())
        {
            // Example: with salary rows effective in January and July and asOf in March, the
            // descending order plus LIMIT 1 picks the January row.
            cmd.CommandText = @"SELECT cost_rate_per_hour FROM salary_history
                           WHERE person_id = $p AND effective_from <= $d
                           ORDER BY effective_from DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$p", personId);
            // Only the day is compared; the fixed-width yyyy-MM-dd text sorts in date order, so
            // the text comparison with effective_from matches date order.
            cmd.Parameters.AddWithValue("$d", asOf.ToString("yyyy-MM-dd"));
            var costLit = cmd.ExecuteScalar();
            // No row gives null and a NULL column gives DBNull; both leave the rate null, so
            // callers can tell a missing rate from a zero one.
            if (costLit is not null and not DBNull)
                costRate = Convert.ToDecimal(costLit);
        }

        // Chargeout rate from rate_history (latest <= date)
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = @"SELECT chargeout_rate_per_hour FROM rate_history
                           WHERE person_id = $p AND effective_from <= $d
                           ORDER BY effective_from DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$p", personId);
            cmd.Parameters.AddWithValue("$d", asOf.ToString("yyyy-MM-dd"));
            var crLit = cmd.ExecuteScalar();
            if (crLit is not null and not DBNull)
                chargeoutRate = Convert.ToDecimal(crLit);
        }

        return (costRate, chargeoutRate);
    }

    /// <summary>Add a new rate_history entry (new effective date for chargeout).</summary>
    public void UpsertChargeout(int personId, DateTime effectiveFrom, decimal chargeoutRate, string changedBy)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO rate_history
            (person_id, effective_from, chargeout_rate_per_hour, changed_by, changed_at)
            VALUES ($p, $d, $r, $by, $now)";
        cmd.Parameters.AddWithValue("$p", personId);
        cmd.Parameters.AddWithValue("$d", effectiveFrom.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$r", chargeoutRate);
        cmd.Parameters.AddWithValue("$by", changedBy);
        // changed_at is stored as round-trip ("o") UTC text.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Add a new salary_history entry. Cost rate is calculated.</summary>
    public void UpsertSalary(int personId, DateTime effectiveFrom,
        decimal totalAnnualCost, decimal? workingHoursOverride, string changedBy)
    {
        // An override wins over the global default. Example: 104000 annual cost over 2080 hours
        // gives a cost rate of 50 per hour; a zero hours value makes the decimal division throw.
        var hoursUsed = workingHoursOverride ?? (decimal)_db.GlobalWorkingHoursPerYear;
        var costRate = totalAnnualCost / hoursUsed;

        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO salary_history
            (person_id, effective_from, total_annual_cost,
             working_hours_per_year_override, working_hours_per_year_used,
             cost_rate_per_hour, changed_by, changed_at)
            VALUES ($p, $d, $tac, $oh, $uh, $cr, $by, $now)";
        cmd.Parameters.AddWithValue("$p", personId);
        cmd.Parameters.AddWithValue("$d", effectiveFrom.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$tac", totalAnnualCost);
        // A missing override is stored as SQL NULL, which is what lets the global recompute
        // rewrite this row later.
        cmd.Parameters.AddWithValue("$oh", (object?)workingHoursOverride ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$uh", hoursUsed);
        cmd.Parameters.AddWithValue("$cr", costRate);
        cmd.Parameters.AddWithValue("$by", changedBy);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Recalc all cost rates using the current global working-hours-per-year.</summary>
    public void RecomputeAllCostRatesUsingGlobalDefault(string changedBy)
    {
        var globalHours = (decimal)_db.GlobalWorkingHoursPerYear;
        using var cmd = _db.Connection.CreateCommand();
        // Only rows without an override are rewritten, across every person and effective date, and
        // each is stamped with changedBy and the current time; overridden rows keep their own
        // hours and rate.
        cmd.CommandText = @"UPDATE salary_history
            SET cost_rate_per_hour = total_annual_cost / $h,
                working_hours_per_year_used = $h,
                changed_by = $by,
                changed_at = $now
            WHERE working_hours_per_year_override IS NULL";
        cmd.Parameters.AddWithValue("$h", globalHours);
        cmd.Parameters.AddWithValue("$by", changedBy);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }
}

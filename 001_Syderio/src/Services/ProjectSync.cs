/*
 * Compares the projects listed in the CSV intake with the names in the central Supabase projects
 * table and reports the difference without writing anything. RunAsync reads the CSV projects
 * through TimesheetSync, refreshes the token, fetches names with an authenticated REST request,
 * builds a case-insensitive name set, then counts which CSV projects are present and which are
 * missing. Both dependencies are set once in the constructor and shared by every run.
 */
using Syderio.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Syderio.Services
{
    public sealed class ProjectSync
    {
        private readonly SupabaseClient _supabase;
        private readonly TimesheetSync _sync;

        public ProjectSync(SupabaseClient supabase, TimesheetSync sync)
        {
            _supabase = supabase;
            _sync = sync;
        }

        /// <summary>
        /// Checks the committed team CSV intake against the central Supabase
        /// project catalogue. Missing projects are deliberately reported rather
        /// than created by an automated client.
        /// </summary>
        public async Task<(int Added, int Skipped, int Missing)> RunAsync()
        {
            // Inactive projects are included, so every CSV row is checked and not only those in
            // current use.
            List<SharedProject> csvProjects = _sync.GetAllProjectsIncludingInactive();
            if (csvProjects.Count == 0)
            {
                Logger.Info("ProjectSync: projects.csv yielded zero rows; nothing to mirror.");
                // An empty CSV returns all zeros before any network call is made.
                return (0, 0, 0);
            }

            HashSet<string> central;
            try
            {
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                // The query asks only for the name column and caps the result at 5000 rows.
                using var response = await http.GetAsync("/rest/v1/projects?select=name&limit=5000")
                    .ConfigureAwait(false);
                // The body is read before the status check so that the error message can carry the
                // server's response text.
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"central catalogue HTTP {(int)response.StatusCode}: {json}");
                }
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                {
                    throw new InvalidDataException(
                        "The central project catalogue returned an invalid result.");
                }
                // Rows with no name or a blank name are dropped, and names are trimmed and
                // compared ignoring case, so "Alpha " and "alpha" count as one entry.
                central = document.RootElement.EnumerateArray()
                    .Where(row => row.TryGetProperty("name", out var name)
                        && !string.IsNullOrWhiteSpace(name.GetString()))
                    .Select(row => row.GetProperty("name").GetString()!.Trim())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any failure here, whether network, HTTP status or JSON shape, is logged and
                // reported as every CSV project missing: 12 CSV rows give (0, 0, 12).
                Logger.Warn("ProjectSync: could not fetch existing Supabase projects: "
                    + ex.Message);
                return (0, 0, csvProjects.Count);
            }

            int present = 0;
            List<string> missing = new();
            foreach (SharedProject project in csvProjects)
            {
                // Blank-named CSV rows are counted in neither total.
                if (string.IsNullOrWhiteSpace(project.Name)) continue;
                if (central.Contains(project.Name)) present++;
                else missing.Add(project.Name.Trim());
            }

            if (missing.Count > 0)
            {
                // At most ten names are logged: with 14 missing, ten names are followed by ", and
                // 4 more".
                string sample = string.Join(", ", missing.Take(10));
                if (missing.Count > 10) sample += $", and {missing.Count - 10} more";
                Logger.Warn(
                    $"Project catalogue check found {missing.Count} CSV row(s) with no central project. "
                    + $"Nothing was auto-created: {sample}");
            }

            // Added is always 0 because nothing is created, and the Skipped slot carries the count
            // of CSV projects found centrally.
            return (0, present, missing.Count);
        }
    }
}

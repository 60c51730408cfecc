using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Syderio.Helpers;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// Read-only access to Syderio cloud <c>time_entries</c> via PostgREST.
    /// </summary>
    public sealed class TimesheetCloudReader
    {
        private readonly Syderio.Services.SupabaseClient _supabase;
        private readonly Syderio.Modules.Invoice.Services.ProjectNameLookup _projectLookup;

        // Whether time_entries carries an entry_kind column. Read with it first; if the server says it does not
        // exist (a plain 400 saying the column is unknown), remember that and read the old way from then on
        // instead of losing reads until the migration happens to have been applied. null = not tried yet.
        private bool? _entryKindSupported;

        // Same for the lane column: once the server says it is unknown, read without it and treat every row as main.
        private bool? _laneSupported;

        private Dictionary<string, string> _staffNameByProfile
            = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _staffProfileByName
            = new(StringComparer.OrdinalIgnoreCase);

        public TimesheetCloudReader(Syderio.Services.SupabaseClient supabase, Syderio.Modules.Invoice.Services.ProjectNameLookup projectLookup)
        {
            _supabase = supabase;
            _projectLookup = projectLookup;
        }

        /// <summary>Build the staff_id→name + name→staff_id lookup maps from the `staff` table. Best-effort — falls back
        /// to UUID prefixes + unfiltered queries if the GET fails. Call once per reader instance.</summary>
        public async System.Threading.Tasks.Task InitStaffMapAsync()
        {
            await TryInitStaffMapAsync().ConfigureAwait(false);
        }

        /// <summary>Build the staff maps and say WHY it failed when it does. The monthly report rebuild depends
        /// on this — an empty name→person map filters every row away and the report quietly comes out all zeroes,
        /// indistinguishable from "everyone did no work". Returns the reason for the failure so the caller can
        /// show it rather than make it up.</summary>
        public async System.Threading.Tasks.Task<(bool Ok, string Reason)> TryInitStaffMapAsync()
        {
            try
            {
                if (!_supabase.IsSignedIn)
                    return (false, "the staff directory is unavailable because the user is not signed in");
                // Refresh the token first, so a session left open long enough doesn't read the directory
                // back as signed-out.
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                string url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/staff?select=name,profile_id,phone";
                using var resp = await http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"[CloudReader] staff map GET {(int)resp.StatusCode} — falling back to UUID prefixes.");
                    return (false, $"the staff directory returned HTTP {(int)resp.StatusCode}");
                }
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                    return (false, "the staff directory returned an unexpected response");
                // Build into fresh dictionaries and swap atomically, so a rebuild can't momentarily empty the
                // maps out from underneath a query that is mid-filter.
                var byId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var directory = new List<(string Name, string? Phone)>();
                foreach (var row in doc.RootElement.EnumerateArray())
                {
                    string? name = row.TryGetProperty("name", out var n) ? n.GetString() : null;
                    string? phone = row.TryGetProperty("phone", out var p) && p.ValueKind != JsonValueKind.Null
                        ? p.GetString() : null;
                    string? pid = row.TryGetProperty("profile_id", out var p2) && p2.ValueKind != JsonValueKind.Null
                        ? p2.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(pid))
                    {
                        // A row needs both a name and a profile id to enter the lookup maps; with
                        // duplicates, the later row wins in each map.
                        byId[pid] = name;
                        byName[name] = pid;
                    }
                    // Staff without a profile id still reach the contact directory, by name only.
                    if (!string.IsNullOrWhiteSpace(name))
                        directory.Add((name, phone));
                }
                // Replacing the references rather than clearing the live dictionaries means a
                // reader mid-lookup sees either the old maps or the new ones, never a half-built
                // one.
                _staffNameByProfile = byId;
                _staffProfileByName = byName;
                // Hand the staff names and phones to the contact directory. Refresh whenever staff load —
                // new and departing staff change this too.
                Syderio.Services.PhoneContactDirectory.Replace(directory);
                Logger.Info($"[CloudReader] Staff map built: {byId.Count} entries.");
                return (true, "");
            }
            catch (Exception ex) { Logger.Warn($"[CloudReader] InitStaffMapAsync failed: {ex.Message}");
                                  return (false, "the staff directory could not be read: " + ex.Message); }
        }

        /// <summary>Fetch time entries from cloud in the given date range, converted to in-memory TimesheetEntry form.
        /// When <paramref name="unallocatedOnly"/> is true, fetches only unallocated rows (Clocking Errors view);
        /// when <paramref name="privateWorkOnly"/> is true, only private work. Returns null when the range could
        /// not be read completely.</summary>
        // No unfiltered fallback: the API caps a request at 1,000 rows, and a broken filter on an
        // unfiltered fetch would group another employee's rows into the month.
        // Instead: broken read → warn and return null; the local timesheet mirror is the unlimited
        // complete-month source.
        // privateWorkOnly is the private-work folder's own read: it must not fall back to the unfiltered query,
        // because then that folder would silently fill with ordinary time. It only ever returns Private work.
        public async System.Threading.Tasks.Task<List<Syderio.Services.TimesheetEntry>?> GetTimeEntriesAsync(
            DateTime from, DateTime to,
            string? employeeName = null, string? projectName = null,
            bool unallocatedOnly = false, bool privateWorkOnly = false)
        {
            var result = new List<Syderio.Services.TimesheetEntry>();
            // Not signed in reads as "unavailable" (null), not as an empty month.
            if (_supabase == null || !_supabase.IsSignedIn) return null;

            // A folder that needs entry_kind cannot be filled as an old-style read — that read would have to
            // guess. Leave it visibly empty instead.
            if ((unallocatedOnly || privateWorkOnly) && _entryKindSupported == false) return result;

            try
            {
                // Refresh the token so a session kept open past its expiry still reads.
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                string fromStr = from.ToString("yyyy-MM-dd");
                string toStr = to.ToString("yyyy-MM-dd");

                // Server-side filter by UUID only if we can resolve the employee or project name.
                string filters = "";
                // An employee name missing from the staff map adds no user filter, so the read
                // covers every employee in the range; with an empty map this happens for every
                // name.
                if (!string.IsNullOrWhiteSpace(employeeName) && _staffProfileByName.TryGetValue(employeeName, out var staffUuid))
                    filters += $"&user_id=eq.{staffUuid}";
                if (!string.IsNullOrWhiteSpace(projectName))
                {
                    var projId = _projectLookup.TryGetIdByName(projectName);
                    // An unknown project name likewise adds no project filter.
                    if (projId.HasValue) filters += $"&project_id=eq.{projId.Value}";
                }

                // Page through the month. The API caps a request at an absolute 1,000 rows; a busy month
                // has more, so reading it in one request silently cut it off mid-month. ORDER BY makes
                // the pages stable.
                const int pageSize = 1000;
                int offset = 0;
                while (true)
                {
                    // Both flags are re-read on every pass, so after a missing-column 400 the
                    // continue below retries the same offset with the column dropped from the
                    // select and the filter.
                    bool withKind = _entryKindSupported != false;
                    bool withLane = _laneSupported != false;
                    // Order plus limit and offset give stable pages; the optional columns and the
                    // entry_kind filter depend on what the server has accepted so far.
                    string url = BuildUrl(fromStr, toStr, filters, withKind, unallocatedOnly, withLane, privateWorkOnly) +
                                    $"&limit={pageSize}&offset={offset}";
                    string body;
                    using (var resp = await http.GetAsync(url).ConfigureAwait(false))
                    {
                        body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!resp.IsSuccessStatusCode)
                        {
                            if (withKind && IsMissingEntryKindColumn((int)resp.StatusCode, body))
                            {
                                // The column does not exist (yet). Read the old way from now on. The filters are
                                // exactly what an old-style read needs; the rows are then classified by project_id IS NULL.
                                _entryKindSupported = false;
                                Logger.Info("[CloudReader] time_entries has no entry_kind column yet; reading without it.");
                                // A kind-specific read must not fall through to its unfiltered form — that would put
                                // Unallocated back into Private time.
                                if (unallocatedOnly || privateWorkOnly) return result;
                                // The offset is not advanced, so the retried page starts where the
                                // failed one did and no rows are skipped.
                                continue;
                            }
                            if (withLane && IsMissingLaneColumn((int)resp.StatusCode, body))
                            {
                                _laneSupported = false;
                                Logger.Info("[CloudReader] time_entries has no lane column yet; reading without it (all rows main).");
                                continue;
                            }
                            Logger.Warn($"[CloudReader] time_entries GET {(int)resp.StatusCode} (offset {offset}).");
                            return null; // incomplete month → null → caller uses the local mirror
                        }
                        // A successful read with the column proves it exists; later pages and
                        // later calls keep it in the select.
                        if (withKind) _entryKindSupported = true;
                        if (withLane) _laneSupported = true;
                    }
                    using var doc = JsonDocument.Parse(body);
                    int rowsRead = 0;
                    foreach (var row in doc.RootElement.EnumerateArray())
                    {
                        rowsRead++;
                        // Each row is classified by what it IS, so the three never cross -- private work out
                        // of ordinary time and out of Unallocated.
                        if (IsPrivateWorkRow(row))
                        {
                            if (privateWorkOnly)
                            {
                                var pw = ConvertKindRow(row, "Private work");
                                if (pw != null) result.Add(pw);
                            }
                            // Not asked for private work: a private booking is none of those queries' business.
                        }
                        else if (IsUnallocatedRow(row))
                        {
                            if (unallocatedOnly)
                            {
                                var un = ConvertUnallocatedRow(row);
                                if (un != null) result.Add(un);
                            }
                        }
                        else if (!privateWorkOnly)
                        {
                            var te = ConvertRow(row);
                            // ConvertRow also returns null for a row whose project id has no known
                            // name, so an unknown project makes the whole range null, not only a
                            // malformed time.
                            if (te == null)
                            {
                                // A row didn't convert (a malformed time, most likely). Do NOT keep the rest of
                                // this month: the caller would rebuild the report from a sum missing that row,
                                // which reads as real but is wrong. Return null so every caller already
                                // written to expect "cloud unavailable" simply uses the local mirror.
                                Logger.Warn("[CloudReader] A time_entries row could not be converted; the range is incomplete.");
                                return null;
                            }
                            // Only ordinary time passes here; on an old-style read an unallocated
                            // or private project name can still arrive on a project row, and this
                            // test keeps it out of the ordinary result.
                            if (Syderio.Services.TimeBlockPolicy.IsUnallocatedProjectName(te.Project) == unallocatedOnly
                                && !Syderio.Services.TimeBlockPolicy.IsPrivateWorkName(te.Project))
                                result.Add(te);
                        }
                    }
                    // A full page means more rows may follow, so the loop asks again at offset
                    // plus 1,000; a month of exactly 2,000 rows costs a third request that comes
                    // back empty and ends the loop.
                    if (rowsRead < pageSize) break; // short (or empty) page = that was the last one
                    offset += pageSize;
                }
            }
            catch (Exception ex) { Logger.Warn("[CloudReader] GetTimeEntriesAsync failed: " + ex.Message); return null; }

            return result;
        }

        /// <summary>The time_entries query for a date range. When the kind column is read, the kind the caller
        /// asked for is also filtered server-side: private work, unallocated, or everything else.</summary>
        private static string BuildUrl(string fromStr, string toStr, string filters, bool withKind,
                                       bool unallocatedOnly, bool withLane = false, bool privateWorkOnly = false)
        {
            string url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/time_entries" +
                         $"?entry_date=gte.{fromStr}&entry_date=lte.{toStr}" +
                         "&order=entry_date.asc,user_id.asc,start_time.asc" +
                         "&select=user_id,entry_date,start_time,end_time,project_id," +
                         (withKind ? "entry_kind," : "") +
                         (withLane ? "lane," : "") +
                         "description,confidence,is_additional_work,additional_pct," +
                         "additional_reason,additional_instructor,additional_work_description," +
                         "stage,machine,hours,minutes" + filters;
            if (withKind)
                url += privateWorkOnly ? "&entry_kind=eq.private"
                     : unallocatedOnly ? "&entry_kind=eq.unallocated"
                     : "&entry_kind=not.in.(unallocated,private)";
            return url;
        }

        /// <summary>Fetch the tenant's private-work default from <c>tenant_settings</c>. Returns null when it
        /// cannot be read; the caller then falls back to the setting already stored locally.</summary>
        public async System.Threading.Tasks.Task<Syderio.Services.PrivateWorkTreatment?> GetPrivateWorkTreatmentAsync()
        {
            if (_supabase == null || !_supabase.IsSignedIn) return null;
            try
            {
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                string url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/tenant_settings?select=private_work_treatment&limit=1";
                using var resp = await http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                // No settings row, or a response that is not an array, counts as unreadable, so
                // the locally stored setting applies.
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null;
                var row = doc.RootElement[0];
                string? stored = row.TryGetProperty("private_work_treatment", out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() : null;
                return Syderio.Services.PrivateWork.ParseTreatment(stored);
            }
            catch (Exception ex)
            {
                Logger.Warn("[CloudReader] private work treatment could not be read: " + ex.Message);
                return null;
            }
        }

        /// <summary>Is this a "missing column" failure rather than, say, a network error? Only the explicit cases:
        /// a 400 whose body names the column. Anything else is not evidence the column is absent, and reading
        /// without it would silently lose unallocated rows. Internal so the test can reach it.</summary>
        internal static bool IsMissingEntryKindColumn(int status, string body)
            => status == 400 && body.Contains("entry_kind", StringComparison.OrdinalIgnoreCase);

        /// <summary>Which lane the booking is on. A missing or non-text lane is main, so a row that omits it
        /// can never drop out of the routing. Internal so the tests can reach it.</summary>
        internal static string ReadLane(JsonElement row)
        {
            if (!row.TryGetProperty("lane", out var v) || v.ValueKind != JsonValueKind.String)
                return "main";
            return Syderio.Models.TimeBlockLane.Normalize(v.GetString());
        }

        /// <summary>Is this a 400 that names the <c>lane</c> column as a whole word? Requiring the whole word
        /// keeps an unrelated bad request from being mistaken for it. Internal so the test reaches it.</summary>
        internal static bool IsMissingLaneColumn(int status, string body)
            => status == 400 && System.Text.RegularExpressions.Regex.IsMatch(
                body ?? "", @"(?<![A-Za-z_])lane(?![A-Za-z_])",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>Is this row booking time that has NO project to land on? True when <c>entry_kind</c> says so,
        /// or when there is no project at all (older rows written before the kind column existed).
        /// Internal so the regression test can reach it.</summary>
        internal static bool IsUnallocatedRow(JsonElement row)
        {
            if (row.TryGetProperty("entry_kind", out var kind) && kind.ValueKind == JsonValueKind.String
                && string.Equals(kind.GetString(), "unallocated", StringComparison.OrdinalIgnoreCase))
                return true;
            // Only a project_id present and explicitly null counts; a row that omits the field is
            // not unallocated.
            return row.TryGetProperty("project_id", out var p) && p.ValueKind == JsonValueKind.Null;
        }

        /// <summary>Private work never carries a project, so the kind column is the only way to tell it apart
        /// from a row missing one. Internal for the regression test.</summary>
        internal static bool IsPrivateWorkRow(JsonElement row)
        {
            return row.TryGetProperty("entry_kind", out var kind) && kind.ValueKind == JsonValueKind.String
                && string.Equals(kind.GetString(), "private", StringComparison.OrdinalIgnoreCase);
        }

        internal Syderio.Services.TimesheetEntry? ConvertUnallocatedRow(JsonElement row)
            => ConvertKindRow(row, "Unallocated");

        /// <summary>Convert a private or unallocated row into the shape a reserved folder expects.</summary>
        internal Syderio.Services.TimesheetEntry? ConvertKindRow(JsonElement row, string reservedName)
        {
            try
            {
                // The same time rules as ordinary rows, so a reserved folder drops zero-hour or
                // undated rows the same way.
                if (!TryReadWhen(row, out var date, out var startHm, out var endHm, out var hours)) return null;
                return new Syderio.Services.TimesheetEntry
                {
                    Date = date, Start = startHm, End = endHm,
                    Project = reservedName,
                    // Private work carries no description.
                    Description = Syderio.Services.TimeBlockPolicy.IsPrivateWorkName(reservedName)
                        ? "" : GetStr(row, "description"),
                    Confidence = GetStr(row, "confidence"),
                    Employee = ResolveEmployee(row),
                    Hours = hours,
                    Lane = ReadLane(row),
                };
            }
            catch (Exception ex)
            {
                Logger.Warn("[CloudReader] Unallocated row skipped: " + ex.Message);
                return null;
            }
        }

        private bool TryReadWhen(JsonElement row, out DateTime date, out string startHm,
                                 out string endHm, out double hours)
        {
            hours = 0; startHm = ""; endHm = "";
            if (!DateTime.TryParse(row.TryGetProperty("entry_date", out var d) ? d.GetString() : null,
                                   out date))
                return false;
            startHm = GetTimeString(row, "start_time");
            endHm = GetTimeString(row, "end_time");
            // Clock times take priority; when they are missing, unparseable, or the end is not
            // after the start (e.g. a span past midnight), hours and minutes are used instead: 1 h
            // and 30 min give 1.5.
            if (TimeSpan.TryParse(startHm, out var sp) && TimeSpan.TryParse(endHm, out var ep) && ep > sp)
            {
                hours = (ep - sp).TotalHours;
            }
            else
            {
                double h = row.TryGetProperty("hours", out var hEl) && hEl.ValueKind == JsonValueKind.Number ? hEl.GetDouble() : 0;
                double min = row.TryGetProperty("minutes", out var minEl) && minEl.ValueKind == JsonValueKind.Number ? minEl.GetDouble() : 0;
                hours = h + (min / 60.0);
            }
            // A row worth zero hours is treated as not convertible.
            return hours > 0;
        }

        // A known profile reads as its staff name; an unknown one as the first eight characters of its id.
        private string ResolveEmployee(JsonElement row)
        {
            string name = "";
            if (row.TryGetProperty("user_id", out var uid) && uid.ValueKind != JsonValueKind.Null)
            {
                string id = uid.GetString() ?? "";
                // An unknown id keeps its first 8 characters, e.g. an id starting "3f2a9c1e-…"
                // shows as "3f2a9c1e".
                if (!_staffNameByProfile.TryGetValue(id, out name!))
                    name = id.Length >= 8 ? id.Substring(0, 8) : id;
            }
            return name;
        }

        internal Syderio.Services.TimesheetEntry? ConvertRow(JsonElement row)
        {
            try
            {
                if (!TryReadWhen(row, out var date, out var startHm, out var endHm, out var hours)) return null;

                // project_id → name (from in-memory cache populated at init; falls back to empty string if unknown)
                // Rows with NULL project_id are converted upstream of this function — see GetTimeEntriesAsync.
                // This handles project-involving rows only; the unallocated path has its own converter.
                string projectName = "";
                if (row.TryGetProperty("project_id", out var pidEl) && pidEl.ValueKind != JsonValueKind.Null
                    && Guid.TryParse(pidEl.GetString(), out var pid))
                {
                    projectName = _projectLookup.GetName(pid);
                }
                // A missing, unparseable or unknown project id yields no entry rather than an
                // entry with a blank project.
                if (string.IsNullOrWhiteSpace(projectName)) return null;

                string employee = ResolveEmployee(row);
                bool isAdditional = row.TryGetProperty("is_additional_work", out var ia) && ia.ValueKind == JsonValueKind.True;
                int? stage = null;
                if (row.TryGetProperty("stage", out var st) && st.ValueKind == JsonValueKind.Number)
                {
                    // Stage is stored as a whole number, but tolerate a cloud float like "1.0"
                    // rather than failing the whole row conversion on it.
                    stage = st.TryGetInt32(out int s) ? s : (int)Math.Round(st.GetDouble());
                }

                string? machine = row.TryGetProperty("machine", out var mc) && mc.ValueKind != JsonValueKind.Null ? mc.GetString() : null;

                return new Syderio.Services.TimesheetEntry
                {
                    Date = date,
                    Start = startHm,
                    End = endHm,
                    Project = projectName,
                    Description = GetStr(row, "description"),
                    Confidence = GetStr(row, "confidence"),
                    Employee = employee,
                    Hours = hours,
                    IsAdditionalTime = isAdditional,
                    AdditionalPct = row.TryGetProperty("additional_pct", out var ap) && ap.ValueKind == JsonValueKind.Number ? ap.GetDouble() : 0,
                    AdditionalReason = GetStr(row, "additional_reason"),
                    AdditionalInstructor = GetStr(row, "additional_instructor"),
                    AdditionalDescription = GetStr(row, "additional_work_description"),
                    Stage = stage,
                    Machine = machine,
                    Lane = ReadLane(row),
                };
            }
            catch (Exception ex) { Logger.Warn("[CloudReader] Row conversion failed: " + ex.Message); }
            return null;
        }

        private static string GetTimeString(JsonElement row, string prop)
        {
            if (!row.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null) return "";
            // "14:30:00" → "14:30"; pass through "14:30" unchanged
            string raw = v.GetString() ?? "";
            // Keeps only hours and minutes: "14:30:00" becomes "14:30"; strings shorter than five
            // characters pass through unchanged.
            return raw.Length >= 5 ? raw.Substring(0, 5) : raw;
        }

        private static string GetStr(JsonElement row, string prop)
        {
            if (!row.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null) return "";
            return v.GetString() ?? "";
        }
    }
}

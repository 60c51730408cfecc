// Syderio.Services/FileSyncEngineProtocol.cs
// The company's own record of which file-sync engine its computers use and
// which drive letter they share, read from and written to the cloud.
//
// A computer that cannot reach the cloud gets an unknown answer, and anything
// other than an exact "flosync" reads as Resilio.
namespace Syderio.Services
{
    internal static class CompanyFileSyncEngine
    {
        /// <summary>The Resilio value. Also the default for an old cloud that has no engine column yet.</summary>
        public const string Resilio = "resilio";

        /// <summary>The FloSync value.</summary>
        public const string FloSync = "flosync";

        public const string SaveOwnerOnlyText =
            "Only the company owner can choose the drive letter.";
        public const string SaveLockedText =
            "Computers have already joined this company, so the drive letter can no longer change.";
        public const string SaveNotReadyText =
            "The cloud cannot keep a drive letter yet. Ask for the update and try again.";
        public const string SaveFailedText =
            "Syderio could not save the drive letter. Check the internet connection and try again.";

        /// <summary>Timeout for a normal configuration read.</summary>
        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(6);

        /// <summary>The single source request: the company's own row and its engine.</summary>
        public static string RequestFor(Guid tenantId)
        {
            return "/rest/v1/flosync_company?tenant_id=eq." + tenantId.ToString("D")
                 + "&select=engine&limit=1";
        }

        /// <summary>The request that updates the company's own row.</summary>
        public static string SaveRequestFor(Guid tenantId)
        {
            return "/rest/v1/flosync_company?tenant_id=eq." + tenantId.ToString("D");
        }

        /// <summary>
        /// Maps the stored value to one of the two known engines. This is the
        /// rule the whole algorithm rests on: NOTHING other than an exact
        /// "flosync" resolves to FloSync, and every unknown, empty, or
        /// misspelled value resolves to Resilio.
        /// </summary>
        public static string Normalize(string? engine)
        {
            // Anything other than an exact "flosync" keeps the cloud link.
            return string.Equals(engine?.Trim(), FloSync, StringComparison.OrdinalIgnoreCase)
                ? FloSync
                : Resilio;
        }

        /// <summary>
        /// Reads the company's engine from a PostgREST body. A success with
        /// zero rows is a known answer: Resilio. A success body the parser
        /// cannot read, or a failed status, is an unknown answer. Never throws.
        /// </summary>
        public static CompanyEngineAnswer Parse(bool statusIsSuccess, string body)
        {
            // A failed status is an unknown answer (Known false). Callers must tell this apart
            // from a real Resilio company.
            if (!statusIsSuccess)
                return new CompanyEngineAnswer(Resilio, false);

            try
            {
                // An empty body parses as an empty array, which makes it a known Resilio answer,
                // not an unknown one.
                using var doc = System.Text.Json.JsonDocument.Parse(
                    string.IsNullOrWhiteSpace(body) ? "[]" : body);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return new CompanyEngineAnswer(Resilio, false);
                // No row for the tenant is a known answer: the company never chose FloSync.
                if (doc.RootElement.GetArrayLength() == 0)
                    return new CompanyEngineAnswer(Resilio, true);

                var row = doc.RootElement[0];
                if (row.ValueKind != System.Text.Json.JsonValueKind.Object)
                    return new CompanyEngineAnswer(Resilio, false);

                // A missing, null or non-string engine becomes null, and Normalize turns null into
                // Resilio.
                string? engine = row.TryGetProperty("engine", out var value)
                    && value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? value.GetString()
                        : null;
                // A cloud read without the drive_letter column, or with a non-string value, leaves
                // Letter null while the engine stays known.
                char? letter =
                    row.TryGetProperty("drive_letter", out var dl)
                    && dl.ValueKind == System.Text.Json.JsonValueKind.String
                        ? Syderio.Modules.FloSync.Services.CompanyDrive.ParseLetter(dl.GetString())
                        : null;
                return new CompanyEngineAnswer(Normalize(engine), true, letter);
            }
            catch
            {
                return new CompanyEngineAnswer(Resilio, false);
            }
        }

        /// <summary>
        /// The single source request with the drive letter too. A cloud that
        /// predates the column answers it with 400, and the engine alone is
        /// read again.
        /// </summary>
        public static string RequestWithLetterFor(Guid tenantId)
        {
            return "/rest/v1/flosync_company?tenant_id=eq." + tenantId.ToString("D")
                 + "&select=engine,drive_letter&limit=1";
        }

        /// <summary>The single source request: read this company's saved engine.</summary>
        public static async Task<CompanyEngineAnswer> FetchAsync(
            System.Net.Http.HttpClient http,
            Guid tenantId,
            CancellationToken ct = default)
        {
            try
            {
                if (tenantId == Guid.Empty) return new CompanyEngineAnswer(Resilio, false);
                using System.Net.Http.HttpResponseMessage resp =
                    await http.GetAsync(RequestWithLetterFor(tenantId), ct)
                        .ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync(ct)
                    .ConfigureAwait(false);
                // A 400 is taken to mean the column is missing. The second request drops
                // drive_letter, so that answer never carries a letter.
                if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    // The cloud predates the column: read the engine alone.
                    using System.Net.Http.HttpResponseMessage plain =
                        await http.GetAsync(RequestFor(tenantId), ct).ConfigureAwait(false);
                    string plainBody = await plain.Content.ReadAsStringAsync(ct)
                        .ConfigureAwait(false);
                    return Parse(plain.IsSuccessStatusCode, plainBody);
                }
                return Parse(resp.IsSuccessStatusCode, body);
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Info($"[CloudJoin] the company's file-sync engine could not be read ({ex.GetType().Name}), using the existing path.");
                return new CompanyEngineAnswer(Resilio, false);
            }
        }

        /// <summary>Reads this company's saved engine through the signed-in session.</summary>
        public static async Task<CompanyEngineAnswer> FetchAsync(
            SupabaseClient? supabase,
            Guid? tenantId)
        {
            if (supabase == null || !supabase.IsSignedIn
                || tenantId is not Guid tenant || tenant == Guid.Empty)
                return new CompanyEngineAnswer(Resilio, false);

            try
            {
                // One token bounds both the combined request and the fallback read. With 6 seconds
                // in all, a slow first call shortens the second.
                using var cts = new CancellationTokenSource(ReadTimeout);
                await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using System.Net.Http.HttpClient http = supabase.CreateAuthenticatedHttp();
                return await FetchAsync(http, tenant, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Info($"[CloudJoin] the company's file-sync engine could not be read ({ex.GetType().Name}), using the existing path.");
                return new CompanyEngineAnswer(Resilio, false);
            }
        }

        /// <summary>
        /// Saves the company's drive letter on its row. A success that updates
        /// no row means the user is not the owner.
        /// </summary>
        public static async Task<(bool Saved, string Error)> SaveLetterAsync(
            System.Net.Http.HttpClient http,
            Guid tenantId,
            char letter,
            CancellationToken ct = default)
        {
            try
            {
                // Upper-casing before validation lets 'e' be saved as "E". Invalid letters are
                // refused before any request is sent.
                char normalized = char.ToUpperInvariant(letter);
                if (tenantId == Guid.Empty
                    || !Syderio.Modules.FloSync.Services.CompanyDrive.IsValidLetter(normalized))
                    return (false, SaveFailedText);
                using var req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Patch, SaveRequestFor(tenantId));
                req.Content = new System.Net.Http.StringContent(
                    "{\"drive_letter\":\"" + normalized + "\"}",
                    System.Text.Encoding.UTF8,
                    "application/json");
                // return=representation makes the update echo the changed rows, so a row count of
                // 1 proves the update hit this company's row.
                req.Headers.TryAddWithoutValidation(
                    "Prefer", "return=representation");
                using System.Net.Http.HttpResponseMessage resp =
                    await http.SendAsync(req, ct).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(
                        string.IsNullOrWhiteSpace(body) ? "[]" : body);
                    // A success with zero rows is read as the row-level filter hiding the row from
                    // a non-owner, so it is reported as owner-only, not as a network failure.
                    return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
                        && doc.RootElement.GetArrayLength() == 1
                        ? (true, "")
                        : (false, SaveOwnerOnlyText);
                }
                // The lock check comes before the 400 check. A body naming drive_letter_locked
                // also contains "drive_letter" and would otherwise read as "not ready".
                if (body.Contains("drive_letter_locked", StringComparison.OrdinalIgnoreCase))
                    return (false, SaveLockedText);
                // A 400 that mentions the column means the cloud lacks it. Other failures fall
                // through to the generic message.
                if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest
                    && body.Contains("drive_letter", StringComparison.OrdinalIgnoreCase))
                    return (false, SaveNotReadyText);
                return (false, SaveFailedText);
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Info($"[CompanyDrive] the drive letter could not be saved ({ex.GetType().Name}).");
                return (false, SaveFailedText);
            }
        }

        /// <summary>Saves the company's drive letter through the signed-in session.</summary>
        public static async Task<(bool Saved, string Error)> SaveLetterAsync(
            SupabaseClient? supabase,
            Guid? tenantId,
            char letter)
        {
            if (supabase == null || !supabase.IsSignedIn
                || tenantId is not Guid tenant || tenant == Guid.Empty)
                return (false, SaveFailedText);

            try
            {
                // A save gets 15 seconds against 6 for a read, and that budget covers only the
                // request itself, not the token refresh.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using System.Net.Http.HttpClient http = supabase.CreateAuthenticatedHttp();
                return await SaveLetterAsync(http, tenant, letter, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Info($"[CompanyDrive] the drive letter could not be saved ({ex.GetType().Name}).");
                return (false, SaveFailedText);
            }
        }

        /// <summary>The settings key the company's engine is remembered under on this computer.</summary>
        public static string SettingKey(Guid tenantId)
        {
            return "CompanyFileSyncEngine." + tenantId.ToString("N");
        }

        /// <summary>
        /// True when this PC runs the native engine or the saved engine is FloSync.
        /// </summary>
        public static bool UseCloudCompany(string? savedEngine, bool nativeOnThisPc)
        {
            // The native engine on this PC forces the cloud company path even when the saved
            // engine reads as Resilio.
            return nativeOnThisPc
                || string.Equals(Normalize(savedEngine), FloSync, StringComparison.Ordinal);
        }
    }
}

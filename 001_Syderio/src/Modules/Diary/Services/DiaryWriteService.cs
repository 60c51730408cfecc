/*
 * Writes the site diary's rows to Supabase: project targets, per-user pins, site visits, daily
 * entries, NCRs, instructions, approvals, audio notes, personnel, programmes and activity
 * statuses. Reads that decide between insert and update go through the typed Postgrest client or
 * DiaryReadService. Every write is a raw REST call whose JSON comes from an anonymous object named
 * after the table's columns. Inserts and patches go through PostAsync and PatchAsync, which ask
 * the server to echo the affected rows and return the first one through ParseFirstAsync. Each
 * caller turns a null from that parse into either an exception or the row it already held. Most
 * inserts stamp tenant_id from WriteTenant and UTC round-trip timestamps, and the formal
 * references for NCRs, SIs and approvals come from a server RPC called before the row is inserted.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Syderio.Modules.Diary.Models;
using Syderio.Services;

namespace Syderio.Modules.Diary.Services;

/// <summary>
/// Holds no state beyond its two injected collaborators; each raw HTTP write opens and disposes its
/// own client from CreateAuthenticatedHttp.
/// </summary>
public sealed class DiaryWriteService
{
    /// <summary>
    /// Serves both as the typed Postgrest reader for existence checks and as the factory for the
    /// authenticated HttpClient that every write uses.
    /// </summary>
    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Supplies the current user's id for author and user columns, plus the entry and
    /// current-programme lookups used by EnsureEntryAsync and InsertProgrammeAsync.
    /// </summary>
    private readonly DiaryReadService _read;

    public DiaryWriteService(SupabaseClient supabase, DiaryReadService read)
    {
        _supabase = supabase;
        _read = read;
    }

    /// <summary>
    /// Centralised tenant lookup for write paths. Every insert into a
    /// multi-tenant table goes through this helper so the call shape stays
    /// consistent and the "no tenant cached → fail fast" behaviour is
    /// enforced in one place.
    /// </summary>
    [SuppressMessage("Syderio.MultiTenant", "SYDERIO301:Direct-read tenant accessor behind a TenantContext.Require-wrapping property", Justification = "Intentional Require wrapper for write paths.")]
    private static Guid WriteTenant => TenantContext.Require();

    /// <summary>
    /// Get or create the diary target row for a project. The row is
    /// created lazily on first entry.
    /// </summary>
    public async Task<DiaryTarget> EnsureProjectTargetAsync(Guid projectId, string projectName)
    {
        // Only targets whose deactivated_at is null are considered, so a project whose only target
        // was deactivated gets a fresh row below instead of the old one back.
        var existing = (await _supabase.Client
            .From<DiaryTarget>()
            .Filter("project_id", Supabase.Postgrest.Constants.Operator.Equals, projectId.ToString())
            .Filter("deactivated_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Get())
            .Models?.FirstOrDefault();
        if (existing is not null) return existing;

        // The user id is fetched only on the insert path, so the early return above costs just the
        // one query.
        var userId = await _read.GetCurrentUserIdAsync();
        // The round-trip "o" format of a UTC DateTime ends in Z, so the server receives an
        // unambiguous instant; created_at and updated_at share this one value.
        var now = DateTime.UtcNow.ToString("o");
        var payload = new
        {
            id = Guid.NewGuid(),
            tenant_id = WriteTenant,
            project_id = projectId,
            name = projectName,
            is_active = true,
            created_by = userId,
            created_at = now,
            updated_at = now
        };
        // A parse failure on the echoed row surfaces as this exception even though the insert
        // itself succeeded.
        return await PostAsync<DiaryTarget>("/rest/v1/diary_targets", payload)
               ?? throw new InvalidOperationException("Insert diary_targets returned no row.");
    }

    /// <summary>
    /// Pin a site for the current user. Idempotent — re-pinning an existing
    /// site restores the soft-unpinned row.
    /// </summary>
    public async Task<DiaryUserTarget> PinSiteAsync(Guid targetId)
    {
        var userId = await _read.GetCurrentUserIdAsync();
        var nowIso = DateTime.UtcNow.ToString("o");

        // There is no removed_at filter, so soft-unpinned rows are found here and can be restored
        // instead of a second row being inserted for the same user and site.
        var existing = (await _supabase.Client
            .From<DiaryUserTarget>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId.ToString())
            .Filter("target_id", Supabase.Postgrest.Constants.Operator.Equals, targetId.ToString())
            .Get()).Models?.FirstOrDefault();
        if (existing is not null)
        {
            // An already active pin is returned unchanged with no write, which is what makes
            // repeat calls idempotent.
            if (existing.RemovedAt is null) return existing;
            // The (string?) cast gives the anonymous property a type, because a bare null cannot
            // type one; it serialises as JSON null and clears the column.
            var resurrect = new { removed_at = (string?)null, updated_at = nowIso };
            // If the echo can't be parsed, the pre-patch row is returned, so RemovedAt on the
            // result may still be set.
            return (await PatchAsync<DiaryUserTarget>(
                       $"/rest/v1/diary_user_targets?id=eq.{existing.Id}", resurrect))
                   ?? existing;
        }

        // Every new pin starts with display_order 0; the order of the user's other pins is not
        // adjusted here.
        var payload = new
        {
            id = Guid.NewGuid(),
            tenant_id = WriteTenant,
            user_id = userId,
            target_id = targetId,
            pinned_at = nowIso,
            display_order = 0,
            created_at = nowIso,
            updated_at = nowIso
        };
        return await PostAsync<DiaryUserTarget>("/rest/v1/diary_user_targets", payload)
               ?? throw new InvalidOperationException("Insert diary_user_targets returned no row.");
    }

    /// <summary>
    /// Open a new site-visit session for <paramref name="targetId"/> as
    /// the current user. The caller is responsible for refusing when an
    /// open visit already exists.
    /// </summary>
    public async Task<DiarySiteVisit> CheckInAsync(Guid targetId, double? startKm)
    {
        // One captured instant feeds check_in_at, created_at and updated_at, so the three are
        // identical.
        var userId = await _read.GetCurrentUserIdAsync();
        var now = DateTime.UtcNow;
        // visit_date is the local calendar day of the check-in while the timestamps are UTC, so
        // near midnight visit_date can differ from the date part of check_in_at.
        var payload = new
        {
            id = Guid.NewGuid(),
            tenant_id = WriteTenant,
            user_id = userId,
            target_id = targetId,
            check_in_at = now.ToString("o"),
            start_km = startKm,
            visit_date = now.ToLocalTime().ToString("yyyy-MM-dd"),
            created_at = now.ToString("o"),
            updated_at = now.ToString("o")
        };
        // The insert is unconditional; this method does no open-visit check.
        return await PostAsync<DiarySiteVisit>("/rest/v1/diary_site_visits", payload)
               ?? throw new InvalidOperationException("Insert diary_site_visits returned no row.");
    }

    /// <summary>Close an open site-visit session.</summary>
    public async Task<DiarySiteVisit> CheckOutAsync(Guid visitId, double? endKm)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var patch = new { check_out_at = nowIso, end_km = endKm, updated_at = nowIso };
        // The PATCH matches by id only. An id with no row gives an empty echoed array,
        // ParseFirstAsync returns null and this throws. check_out_at is written whether or not the
        // visit was already closed.
        return await PatchAsync<DiarySiteVisit>(
                   $"/rest/v1/diary_site_visits?id=eq.{visitId}", patch)
               ?? throw new InvalidOperationException("Update diary_site_visits returned no row.");
    }

    /// <summary>
    /// Save the free-text body + structured fields for the current user's
    /// entry on this target+date. Insert on first save, update on every
    /// subsequent save. Idempotent on repeat save.
    /// </summary>
    public async Task<DiaryEntry> UpsertEntryAsync(
        Guid targetId,
        DateTime entryDate,
        string body,
        Dictionary<string, object?> fields)
    {
        // Check-then-insert-or-patch rather than relying on a server-side
        // ON CONFLICT.
        var userId = await _read.GetCurrentUserIdAsync();
        var nowIso = DateTime.UtcNow.ToString("o");

        // Only the date part is kept, so 09:00 and 14:30 on the same day map to the same
        // yyyy-MM-dd key and land on one entry.
        var dateStr = entryDate.ToString("yyyy-MM-dd");
        // The lookup key is target, author and date among rows not soft-deleted; a deleted entry
        // for the same day is ignored and a new row is inserted beside it.
        var existing = (await _supabase.Client
            .From<DiaryEntry>()
            .Filter("target_id", Supabase.Postgrest.Constants.Operator.Equals, targetId.ToString())
            .Filter("author_id", Supabase.Postgrest.Constants.Operator.Equals, userId.ToString())
            .Filter("entry_date", Supabase.Postgrest.Constants.Operator.Equals, dateStr)
            .Filter("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Get())
            .Models?.FirstOrDefault();

        if (existing is not null)
        {
            // The patch sets body and fields wholesale, so fields replaces the stored value
            // instead of merging into it.
            var patch = new { body, fields, updated_at = nowIso };
            // ?? existing returns the pre-patch row when the echo can't be parsed, so the caller
            // may see the old body text.
            return await PatchAsync<DiaryEntry>(
                       $"/rest/v1/diary_entries?id=eq.{existing.Id}", patch)
                   ?? existing;
        }

        // summary_type is fixed to general on insert, and the patch paths never touch it.
        var payload = new
        {
            id = Guid.NewGuid(),
            tenant_id = WriteTenant,
            target_id = targetId,
            author_id = userId,
            entry_date = dateStr,
            body,
            summary_type = "general",
            fields,
            created_at = nowIso,
            updated_at = nowIso
        };
        // A 409 from PostAsync arrives as an InvalidOperationException whose message reads "POST
        // /rest/v1/diary_entries failed: 409 …", which the filter below matches; the no-row
        // exception thrown inside the try has no such text and propagates.
        try
        {
            return await PostAsync<DiaryEntry>("/rest/v1/diary_entries", payload)
                   ?? throw new InvalidOperationException("Insert diary_entries returned no row.");
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("failed: 409"))
        {
            // Race: another client inserted the row between our existence
            // check and our POST. Read the winner row and patch it instead
            // of bubbling the duplicate error up to the UI.
            Helpers.Logger.Info($"UpsertEntryAsync: 409 on insert for {targetId} {dateStr} — retrying as PATCH onto the existing entry.");
            // Uses the same four filters as the first lookup, so it finds the live row for this
            // target, author and date that now exists.
            var winner = (await _supabase.Client
                .From<DiaryEntry>()
                .Filter("target_id", Supabase.Postgrest.Constants.Operator.Equals, targetId.ToString())
                .Filter("author_id", Supabase.Postgrest.Constants.Operator.Equals, userId.ToString())
                .Filter("entry_date", Supabase.Postgrest.Constants.Operator.Equals, dateStr)
                .Filter("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
                .Get())
                .Models?.FirstOrDefault();
            // If no live row matches, the bare throw rethrows the original 409 exception with its
            // stack intact.
            if (winner is null) throw;
            // A fresh UTC stamp is taken instead of reusing nowIso.
            var patch = new { body, fields, updated_at = DateTime.UtcNow.ToString("o") };
            return await PatchAsync<DiaryEntry>(
                       $"/rest/v1/diary_entries?id=eq.{winner.Id}", patch)
                   ?? winner;
        }
    }

    /// <summary>
    /// Gets the next formal reference for a target and kind from the diary_alloc_formal_ref RPC.
    /// The kind is checked locally first, so a bad value fails before any network call. PostgREST
    /// binds the p_-prefixed JSON keys to the function's named arguments.
    /// </summary>
    public async Task<string> AllocateFormalRefAsync(Guid targetId, string kind)
    {
        if (kind is not ("si" or "ncr" or "approval"))
            throw new ArgumentException($"kind must be one of si/ncr/approval (got '{kind}').", nameof(kind));

        // A raw HttpClient is used instead of PostAsync because the reply is a scalar, not a row
        // array that ParseFirstAsync could read.
        using var http = _supabase.CreateAuthenticatedHttp();
        var content = new StringContent(
            JsonSerializer.Serialize(new { p_target_id = targetId, p_kind = kind }),
            Encoding.UTF8,
            "application/json");
        var resp = await http.PostAsync("/rest/v1/rpc/diary_alloc_formal_ref", content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            // Errors use the same "… failed: {status} {body}" shape as PostAsync.
            throw new InvalidOperationException($"diary_alloc_formal_ref failed: {(int)resp.StatusCode} {err}");
        }

        // A text result arrives as a JSON string with its quotes, e.g. "abc"; the slice [1..^1]
        // strips them to abc. No JSON unescaping follows, and an unquoted body such as a number is
        // returned trimmed as is.
        var raw = (await resp.Content.ReadAsStringAsync()).Trim();
        if (raw.StartsWith('"') && raw.EndsWith('"'))
            raw = raw[1..^1];
        return raw;
    }

    public async Task<DiaryNcr> CreateNcrAsync(
        Guid targetId,
        DateTime issuedOnDate,
        string subject,
        string description,
        string location)
    {
        var userId = await _read.GetCurrentUserIdAsync();
        // The reference is allocated before the insert and used for both local_ref and formal_ref.
        var refNum = await AllocateFormalRefAsync(targetId, "ncr");
        var nowIso = DateTime.UtcNow.ToString("o");

        // raised_at comes from issuedOnDate via ToUniversalTime, which treats an Unspecified or
        // Local value as local time, so midnight local becomes the previous UTC day in zones ahead
        // of UTC.
        var payload = new
        {
            id = Guid.NewGuid(),
            tenant_id = WriteTenant,
            target_id = targetId,
            author_id = userId,
            status = "raised",
            raised_at = issuedOnDate.ToUniversalTime().ToString("o"),
            subject,
            description,
            location,
            local_ref = refNum,
            formal_ref = refNum,
            created_at = nowIso,
            updated_at = nowIso
        };

        return await PostAsync<DiaryNcr>("/rest/v1/diary_ncrs", payload)
               ?? throw new InvalidOperationException("Insert diary_ncrs returned no row.");
    }

    public async Task<DiaryInstruction> CreateInstructionAsync(
        Guid targetId,
        DateTime issuedOnDate,
        string kind,
        string subject,
        string body,
        string location,
        string contractorRecipient,
        string? reRecipientEmail,
        Guid? verbalOriginId = null)
    {
        // Only these three kinds pass; anything else fails before the user lookup or any reference
        // allocation.
        if (kind is not ("verbal" or "si" or "agreement"))
            throw new ArgumentException($"kind must be one of verbal/si/agreement (got '{kind}').", nameof(kind));

        var userId = await _read.GetCurrentUserIdAsync();

        // Only formal SIs consume a server-allocated reference. Verbal instructions and agreements
        // get a locally built reference and leave formal_ref null.
        string? refNum = kind == "si"
            ? await AllocateFormalRefAsync(targetId, "si")
            : null;

        var nowIso = DateTime.UtcNow.ToString("o");
        // For a non-SI kind such as verbal this builds VERBAL-, then the first ten characters of
        // nowIso (its UTC yyyy-MM-dd), then - and the first four hex digits of a new GUID. For an
        // SI the allocated ref is used, so local_ref equals formal_ref.
        var snapshot = refNum ?? $"{kind.ToUpperInvariant()}-{nowIso[..10]}-{Guid.NewGuid().ToString()[..4]}";

        // issued_at reads the clock again instead of using nowIso, so it can differ slightly from
        // created_at; issued_on_site_date keeps only the date of issuedOnDate, with no time-zone
        // conversion.
        var payload = new
        {
            id = Guid.NewGuid(),
            tenant_id = WriteTenant,
            target_id = targetId,
            author_id = userId,
            type = kind,
            status = "recorded",
            verbal_origin_id = verbalOriginId,
            issued_at = DateTime.UtcNow.ToString("o"),
            issued_on_site_date = issuedOnDate.ToString("yyyy-MM-dd"),
            subject,
            body,
            location,
            contractor_recipient = contractorRecipient,
            re_recipient_email = reRecipientEmail,
            local_ref = snapshot,
            formal_ref = refNum,
            created_at = nowIso,
            updated_at = nowIso
        };

        // The instruction row is committed before any recipient rows are written.
        var saved = await PostAsync<DiaryInstruction>("/rest/v1/diary_instructions", payload)
                     ?? throw new InvalidOperationException("Insert diary_instructions returned no row.");

        // Recipient rows are best-effort: a failure is logged and the saved instruction is still
        // returned, so an instruction can exist without recipient rows.
        try
        {
            await InsertInstructionRecipientsAsync(saved.Id, contractorRecipient, reRecipientEmail);
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn($"CreateInstructionAsync: recipient insert failed for {saved.Id}: {ex.Message}");
        }

        return saved;
    }

    /// <summary>
    /// Writes one provisional contractor recipient and, when an RE email is given, one provisional
    /// RE recipient, both in a single POST of a JSON array.
    /// </summary>
    private async Task InsertInstructionRecipientsAsync(
        Guid instructionId,
        string contractorName,
        string? reRecipientEmail)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var isEmail = contractorName.Contains('@') && contractorName.Contains('.');
        var rows = new List<object>
        {
            new
            {
                id = Guid.NewGuid(),
                instruction_id = instructionId,
                role = "contractor",
                email = isEmail ? contractorName : null,
                name = isEmail ? null : contractorName,
                status = "provisional",
                added_at = nowIso
            }
        };
        // A null or whitespace-only RE email adds no row.
        if (!string.IsNullOrWhiteSpace(reRecipientEmail))
        {
            rows.Add(new
            {
                id = Guid.NewGuid(),
                instruction_id = instructionId,
                role = "re",
                email = reRecipientEmail,
                name = (string?)null,
                status = "provisional",
                added_at = nowIso
            });
        }

        // PostAsync still asks for the echoed rows and parses the first one, but the result is
        // discarded.
        await PostAsync<DiaryInstructionRecipient>("/rest/v1/diary_instruction_recipients", rows);
    }

    public async Task<DiaryApproval> CreateApprovalAsync(
        Guid targetId,
        DateTime issuedOnDate,
        string subject,
        string description,
        string location)
    {
        var userId = await _read.GetCurrentUserIdAsync();
        // As with NCRs, the allocated reference fills both local_ref and formal_ref.
        var refNum = await AllocateFormalRefAsync(targetId, "approval");
        var nowIso = DateTime.UtcNow.ToString("o");

        // status starts at requested, and requested_at comes from issuedOnDate through the same
        // ToUniversalTime conversion as raised_at in CreateNcrAsync.
        var payload = new
        {
            id = Guid.NewGuid(),
            tenant_id = WriteTenant,
            target_id = targetId,
            author_id = userId,
            status = "requested",
            requested_at = issuedOnDate.ToUniversalTime().ToString("o"),
            subject,
            description,
            location,
            local_ref = refNum,
            formal_ref = refNum,
            created_at = nowIso,
            updated_at = nowIso
        };

        return await PostAsync<DiaryApproval>("/rest/v1/diary_approvals", payload)
               ?? throw new InvalidOperationException("Insert diary_approvals returned no row.");
    }

    /// <summary>
    /// Each status method below overwrites status with a fixed value and stamps its own columns.
    /// None reads the current status, so a sequence such as raised, contractor_response,
    /// corrective_action, closed_verified is not enforced here.
    /// </summary>
    public async Task<DiaryNcr> RecordNcrContractorResponseAsync(Guid ncrId, string response)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var patch = new
        {
            status = "contractor_response",
            contractor_response = response,
            contractor_response_at = nowIso,
            updated_at = nowIso
        };
        // PatchOneAsync throws when no row comes back, for example on an unknown id.
        return await PatchOneAsync<DiaryNcr>(
            $"/rest/v1/diary_ncrs?id=eq.{ncrId}", patch, "diary_ncrs");
    }

    public async Task<DiaryNcr> RecordNcrCorrectiveActionAsync(Guid ncrId, string action)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var patch = new
        {
            status = "corrective_action",
            corrective_action = action,
            corrective_action_at = nowIso,
            updated_at = nowIso
        };
        return await PatchOneAsync<DiaryNcr>(
            $"/rest/v1/diary_ncrs?id=eq.{ncrId}", patch, "diary_ncrs");
    }

    public async Task<DiaryNcr> CloseAndVerifyNcrAsync(Guid ncrId)
    {
        // The verifier recorded in verified_by is the current user.
        var userId = await _read.GetCurrentUserIdAsync();
        var nowIso = DateTime.UtcNow.ToString("o");
        var patch = new
        {
            status = "closed_verified",
            closed_verified_at = nowIso,
            verified_by = userId,
            updated_at = nowIso
        };
        return await PatchOneAsync<DiaryNcr>(
            $"/rest/v1/diary_ncrs?id=eq.{ncrId}", patch, "diary_ncrs");
    }

    public async Task<DiaryApproval> MarkApprovalInspectedAsync(Guid approvalId)
    {
        // inspected_by is the current user.
        var userId = await _read.GetCurrentUserIdAsync();
        var nowIso = DateTime.UtcNow.ToString("o");
        var patch = new
        {
            status = "inspected",
            inspected_at = nowIso,
            inspected_by = userId,
            updated_at = nowIso
        };
        return await PatchOneAsync<DiaryApproval>(
            $"/rest/v1/diary_approvals?id=eq.{approvalId}", patch, "diary_approvals");
    }

    public async Task<DiaryApproval> DecideApprovalAsync(Guid approvalId, bool approved, string? conditions)
    {
        var userId = await _read.GetCurrentUserIdAsync();
        var nowIso = DateTime.UtcNow.ToString("o");
        // approved false maps to rejected; a null conditions is still serialised and sets the
        // column to null.
        var patch = new
        {
            status = approved ? "approved" : "rejected",
            decided_at = nowIso,
            decided_by = userId,
            conditions = conditions,
            updated_at = nowIso
        };
        return await PatchOneAsync<DiaryApproval>(
            $"/rest/v1/diary_approvals?id=eq.{approvalId}", patch, "diary_approvals");
    }

    /// <summary>
    /// Creates a new SI row linked back through verbal_origin_id, with a fresh formal reference
    /// allocated by CreateInstructionAsync; the verbal row itself is left unchanged.
    /// </summary>
    public async Task<DiaryInstruction> EscalateVerbalToSiAsync(DiaryInstruction verbal)
    {
        if (verbal.Type != "verbal")
            throw new InvalidOperationException("Only a verbal instruction can be escalated to an SI.");

        return await CreateInstructionAsync(
            targetId: verbal.TargetId,
            issuedOnDate: verbal.IssuedOnSiteDate,
            kind: "si",
            subject: verbal.Subject,
            body: verbal.Body,
            location: verbal.Location,
            contractorRecipient: verbal.ContractorRecipient,
            reRecipientEmail: verbal.ReRecipientEmail,
            verbalOriginId: verbal.Id);
    }

    public async Task<DiaryInstruction> MarkVerbalConfirmedInWritingAsync(Guid instructionId)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        // Sets the status and confirmed_in_writing_at by id without checking the row's type.
        var now = new
        {
            status = "confirmed_in_writing",
            confirmed_in_writing_at = nowIso,
            updated_at = nowIso
        };
        return await PatchOneAsync<DiaryInstruction>(
            $"/rest/v1/diary_instructions?id=eq.{instructionId}", now, "diary_instructions");
    }

    public async Task<DiaryInstruction> MarkSiConfirmedAsync(Guid instructionId)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var now = new { status = "confirmed", updated_at = nowIso };
        // Only status and updated_at change; no confirmation timestamp column is written.
        return await PatchOneAsync<DiaryInstruction>(
            $"/rest/v1/diary_instructions?id=eq.{instructionId}", now, "diary_instructions");
    }

    /// <summary>
    /// Shared by the status methods: it turns a null echo into an exception that names the table.
    /// </summary>
    private async Task<T> PatchOneAsync<T>(string path, object patch, string table) where T : class
        => await PatchAsync<T>(path, patch)
           ?? throw new InvalidOperationException($"Update {table} returned no row.");

    /// <summary>
    /// Find (or create) the diary entry for the current user on a target+date.
    /// </summary>
    public async Task<DiaryEntry> EnsureEntryAsync(Guid targetId, DateTime date)
    {
        // The read service's lookup is tried first; only on a miss does this call UpsertEntryAsync
        // with an empty body and no fields, which repeats its own existence check before
        // inserting.
        var existing = await _read.GetMyEntryAsync(targetId, date);
        if (existing is not null) return existing;
        return await UpsertEntryAsync(targetId, date, "", new Dictionary<string, object?>());
    }

    /// <summary>
    /// Upload the audio bytes to the diary-audio storage bucket, then insert
    /// the row. Bytes only travel through the upload path; the row carries
    /// metadata and the storage path.
    /// </summary>
    public async Task<DiaryAudioNote> CreateAudioNoteAsync(
        string kind,
        Guid targetId,
        Guid? entryId,
        byte[] audioBytes,
        string mimeType,
        double? durationSeconds,
        string? subject)
    {
        // Validation runs before the user lookup and the upload, so a bad kind or an empty
        // recording makes no network call.
        if (kind is not ("voice_note" or "meeting"))
            throw new ArgumentException("kind must be voice_note or meeting (got '" + kind + "').", nameof(kind));
        if (audioBytes.Length == 0)
            throw new ArgumentException("Recording is empty.", nameof(audioBytes));

        var userId = await _read.GetCurrentUserIdAsync();
        var audioId = Guid.NewGuid();
        var nowIso = DateTime.UtcNow.ToString("o");

        // Voice notes are entry-anchored; meetings are target-anchored.
        string parentKind;
        if (kind == "voice_note")
        {
            // entryId is required only for voice notes; a meeting stores whatever entryId was
            // passed, including null.
            if (entryId is null)
                throw new InvalidOperationException("A voice note needs an entry to attach to.");
            parentKind = "entry";
        }
        else
        {
            parentKind = "target";
        }
        // parent_id holds the target id for meetings and is null for voice notes, whose entry is
        // carried in entry_id.
        Guid? parentId = kind == "voice_note" ? null : targetId;

        var ext = ExtForMime(mimeType);
        // The path is tenant/kind/audioId.ext, e.g. {tenant}/meeting/{guid}.m4a for audio/mp4. The
        // GUID is also the row id, which ties the file to the row. WriteTenant is read here and
        // again for tenant_id.
        var storagePath = $"{WriteTenant}/{kind}/{audioId}.{ext}";
        // The upload runs first, so if it throws no row is written.
        await UploadToStorageAsync("diary-audio", storagePath, audioBytes, mimeType);

        // Math.Round uses banker's rounding by default: 2.5 s stores 2, 3.5 s stores 4 and 2.6 s
        // stores 3. source_mime_type keeps the full MIME string, parameters included.
        var payload = new
        {
            id = audioId,
            tenant_id = WriteTenant,
            kind,
            parent_kind = parentKind,
            parent_id = parentId,
            entry_id = entryId,
            target_id = targetId,
            user_id = userId,
            recorded_at = nowIso,
            duration_seconds = durationSeconds is null ? null : (int?)Math.Round(durationSeconds.Value),
            source_mime_type = mimeType,
            source_byte_size = (long)audioBytes.Length,
            source_storage_path = storagePath,
            subject = subject,
            transcript = (string?)null,
            processing_error = (string?)null,
            created_at = nowIso,
            updated_at = nowIso
        };

        return await PostAsync<DiaryAudioNote>("/rest/v1/diary_audio_notes", payload)
               ?? throw new InvalidOperationException("Insert diary_audio_notes returned no row.");
    }

    /// <summary>
    /// A case-insensitive substring test: audio/mp4 gives m4a, audio/x-wav gives wav, and anything
    /// else, audio/ogg included, gives webm.
    /// </summary>
    private static string ExtForMime(string mime) => mime.Contains("mp4", StringComparison.OrdinalIgnoreCase)
        ? "m4a"
        : mime.Contains("wav", StringComparison.OrdinalIgnoreCase) ? "wav" : "webm";

    /// <summary>
    /// Upload a single object to a Supabase Storage bucket via the project's
    /// REST surface with a direct HttpClient post.
    ///
    /// `x-upsert: true` so a retry overwrites rather than 409'ing on a
    /// duplicate filename — harmless because the path includes a GUID.
    /// </summary>
    private async Task UploadToStorageAsync(
        string bucket, string path, byte[] bytes, string mime)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("x-upsert", "true");
        using var content = new ByteArrayContent(bytes);
        // Parameters are dropped from the header, so audio/webm;codecs=opus is sent as audio/webm.
        content.Headers.ContentType = new MediaTypeHeaderValue(mime.Split(';')[0].Trim());
        // The object key is the bucket followed by the path, e.g.
        // diary-audio/{tenant}/voice_note/{id}.webm.
        var resp = await http.PostAsync(
            "/storage/v1/object/" + bucket + "/" + path, content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Storage upload {bucket}/{path} failed: {(int)resp.StatusCode} {err}");
        }
    }

    /// <summary>
    /// Insert or update one personnel row. id == Guid.Empty → insert; otherwise
    /// patch. Mutates <paramref name="person"/> on insert (assigns a fresh id)
    /// so the caller can hand the new id back to the UI without re-fetching.
    /// </summary>
    public async Task<ProjectPersonnel> UpsertProjectPersonnelAsync(ProjectPersonnel person)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        // Guid.Empty marks a new row. The id is assigned on the caller's object before the POST,
        // so the caller holds it even though the returned row is a separate object.
        var isInsert = person.Id == Guid.Empty;
        if (isInsert) person.Id = Guid.NewGuid();

        if (isInsert)
        {
            // project_id is written only on insert; the patch below omits it, so this method never
            // moves a person between projects.
            var payload = new
            {
                id = person.Id,
                tenant_id = WriteTenant,
                project_id = person.ProjectId,
                name = person.Name,
                role = person.Role,
                email = person.Email,
                phone = person.Phone,
                is_internal_staff = person.IsInternalStaff,
                staff_id = person.StaffId,
                created_at = nowIso,
                updated_at = nowIso
            };
            return await PostAsync<ProjectPersonnel>("/rest/v1/project_personnel", payload)
                   ?? throw new InvalidOperationException("Insert project_personnel returned no row.");
        }
        else
        {
            var patch = new
            {
                name = person.Name,
                role = person.Role,
                email = person.Email,
                phone = person.Phone,
                is_internal_staff = person.IsInternalStaff,
                staff_id = person.StaffId,
                updated_at = nowIso
            };
            // Unlike the activity upserts, a null echo here throws instead of falling back to the
            // input.
            return await PatchAsync<ProjectPersonnel>(
                       $"/rest/v1/project_personnel?id=eq.{person.Id}", patch)
                   ?? throw new InvalidOperationException("Update project_personnel returned no row.");
        }
    }

    /// <summary>Soft-archive a personnel row by stamping `archived_at`.</summary>
    public async Task DeleteProjectPersonnelAsync(Guid id)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        // A soft delete through PATCH. The echoed row is ignored, so an unknown id completes
        // without error.
        var patch = new { archived_at = nowIso, updated_at = nowIso };
        await PatchAsync<ProjectPersonnel>(
            $"/rest/v1/project_personnel?id=eq.{id}", patch);
    }

    /// <summary>
    /// Create a project_programme row with the given file path.
    /// Versions are auto-numbered: new = current version + 1.
    /// </summary>
    public async Task<ProjectProgramme> InsertProgrammeAsync(Guid projectId, string filePath, string rawJson)
    {
        var userId = await _read.GetCurrentUserIdAsync();
        var nowIso = DateTime.UtcNow.ToString("o");

        var existing = await _read.GetCurrentProgrammeAsync(projectId);
        // The version is one past the current programme's: no programme gives 1, and current
        // version 3 gives 4.
        var version = (existing?.Version ?? 0) + 1;

        var payload = new
        {
            id = Guid.NewGuid(),
            tenant_id = WriteTenant,
            project_id = projectId,
            version,
            uploaded_at = nowIso,
            uploaded_by = userId,
            file_path = filePath,
            raw_json = rawJson,
            created_at = nowIso
        };

        return await PostAsync<ProjectProgramme>("/rest/v1/project_programme", payload)
               ?? throw new InvalidOperationException("Insert project_programme returned no row.");
    }

    /// <summary>
    /// Patch the file_path on an existing programme row (e.g. after storage upload).
    /// </summary>
    public async Task UpdateProgrammeFilePathAsync(Guid programmeId, string filePath)
    {
        // Only file_path changes; updated_at is not set, and an unknown id completes silently.
        var patch = new { file_path = filePath };
        await PatchAsync<ProjectProgramme>(
            $"/rest/v1/project_programme?id=eq.{programmeId}", patch);
    }

    /// <summary>
    /// Bulk insert programme activities for a programme. POSTs an array in a single
    /// request. Returns the inserted rows (PostAsync returns first-row; we use HttpClient direct).
    /// </summary>
    public async Task<List<ProjectProgrammeActivity>> BatchInsertProgrammeActivitiesAsync(
        Guid programmeId, List<ProjectProgrammeActivity> activities)
    {
        // An empty list returns at once without any request.
        if (activities.Count == 0) return new();
        var nowIso = DateTime.UtcNow.ToString("o");

        // Ids already set on the activities are kept, and only Guid.Empty ids get new ones.
        // start_date and finish_date are sent date-only.
        var rows = activities.Select(a => new
        {
            id = a.Id == Guid.Empty ? Guid.NewGuid() : a.Id,
            tenant_id = WriteTenant,
            programme_id = programmeId,
            activity_id = a.ActivityId,
            name = a.Name,
            start_date = a.StartDate.ToString("yyyy-MM-dd"),
            finish_date = a.FinishDate.ToString("yyyy-MM-dd"),
            is_critical = a.IsCritical,
            is_milestone = a.IsMilestone,
            predecessors_raw = a.PredecessorsRaw,
            duration_days = a.DurationDays,
            wbs_code = a.WbsCode,
            created_at = nowIso
        }).ToList();

        using var http = _supabase.CreateAuthenticatedHttp();
        // return=representation so the server echoes inserted rows back; avoids a re-fetch.
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var content = new StringContent(JsonSerializer.Serialize(rows), Encoding.UTF8, "application/json");
        // The whole list goes in one request; a non-success status throws with the server's status
        // and body.
        var resp = await http.PostAsync("/rest/v1/project_programme_activities", content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Batch insert project_programme_activities failed: {(int)resp.StatusCode} {err}");
        }

        var raw = await resp.Content.ReadAsStringAsync();
        // Deserialises with System.Text.Json and case-insensitive property names, not through
        // ParseFirstAsync's Postgrest column mapping; a null result becomes an empty list.
        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<List<ProjectProgrammeActivity>>(raw, jsonOpts) ?? new();
    }

    /// <summary>
    /// Insert or update one diary_activity_status row. id == Guid.Empty → insert;
    /// otherwise patch. Mutates <paramref name="row"/> on insert (assigns a fresh
    /// id) so the caller can hand the new id back to the UI.
    /// </summary>
    public async Task<DiaryActivityStatus> UpsertActivityStatusAsync(DiaryActivityStatus row)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var isInsert = row.Id == Guid.Empty;
        if (isInsert) row.Id = Guid.NewGuid();

        // Stamp / clear finished_at based on the boolean; a row already finished keeps its stamp.
        var practicallyFinishedAt = row.PracticallyFinished ? row.FinishedAt?.ToString("o") ?? nowIso : null;

        // finished_at in worked cases: finished with FinishedAt set keeps that instant in
        // round-trip form, finished with FinishedAt null takes nowIso, and not finished sends
        // null, which clears an earlier stamp on patch.
        if (isInsert)
        {
            var payload = new
            {
                id = row.Id,
                tenant_id = WriteTenant,
                diary_entry_id = row.DiaryEntryId,
                programme_activity_id = row.ProgrammeActivityId,
                status = row.Status,
                scope_note = row.ScopeNote,
                location = row.Location,
                practically_finished = row.PracticallyFinished,
                finished_at = practicallyFinishedAt,
                created_at = nowIso,
                updated_at = nowIso
            };
            return await PostAsync<DiaryActivityStatus>("/rest/v1/diary_activity_status", payload)
                   ?? throw new InvalidOperationException("Insert diary_activity_status returned no row.");
        }
        else
        {
            var patch = new
            {
                status = row.Status,
                scope_note = row.ScopeNote,
                location = row.Location,
                practically_finished = row.PracticallyFinished,
                finished_at = practicallyFinishedAt,
                updated_at = nowIso
            };
            // A null echo returns the caller's own row, id already assigned, instead of throwing.
            return await PatchAsync<DiaryActivityStatus>(
                       $"/rest/v1/diary_activity_status?id=eq.{row.Id}", patch)
                   ?? row;
        }
    }

    /// <summary>
    /// Insert or update one diary_custom_activity row. Same semantics as
    /// UpsertActivityStatusAsync but for ad-hoc tasks not on the programme.
    /// </summary>
    public async Task<DiaryCustomActivity> UpsertCustomActivityAsync(DiaryCustomActivity row)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var isInsert = row.Id == Guid.Empty;
        if (isInsert) row.Id = Guid.NewGuid();

        // This table gets only the practically_finished flag; no finished_at is computed or sent.
        if (isInsert)
        {
            var payload = new
            {
                id = row.Id,
                tenant_id = WriteTenant,
                diary_entry_id = row.DiaryEntryId,
                name = row.Name,
                status = row.Status,
                scope_note = row.ScopeNote,
                location = row.Location,
                practically_finished = row.PracticallyFinished,
                created_at = nowIso,
                updated_at = nowIso
            };
            return await PostAsync<DiaryCustomActivity>("/rest/v1/diary_custom_activity", payload)
                   ?? throw new InvalidOperationException("Insert diary_custom_activity returned no row.");
        }
        else
        {
            // Unlike the programme-linked status rows, the patch here can also change name.
            var patch = new
            {
                name = row.Name,
                status = row.Status,
                scope_note = row.ScopeNote,
                location = row.Location,
                practically_finished = row.PracticallyFinished,
                updated_at = nowIso
            };
            return await PatchAsync<DiaryCustomActivity>(
                       $"/rest/v1/diary_custom_activity?id=eq.{row.Id}", patch)
                   ?? row;
        }
    }

    /// <summary>
    /// Hard-delete a diary_custom_activity row. A failed delete is logged,
    /// not thrown.
    /// </summary>
    public async Task HardDeleteCustomActivityAsync(Guid id)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        // A hard DELETE by id. A non-success status is logged at warn and swallowed, and a delete
        // that matches no row is not treated as an error either.
        var resp = await http.DeleteAsync($"/rest/v1/diary_custom_activity?id=eq.{id}");
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            Helpers.Logger.Warn($"DELETE diary_custom_activity/{id}: {(int)resp.StatusCode} {err}");
        }
    }

    /// <summary>
    /// Insert or update one diary_personnel row. id == Guid.Empty → insert;
    /// otherwise patch. Mutates <paramref name="row"/> on insert.
    /// </summary>
    public async Task<DiaryPersonnel> UpsertDiaryPersonnelAsync(DiaryPersonnel row)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var isInsert = row.Id == Guid.Empty;
        if (isInsert) row.Id = Guid.NewGuid();

        // diary_entry_id and project_personnel_id are set only on insert; the patch changes only
        // presence and reason.
        if (isInsert)
        {
            var payload = new
            {
                id = row.Id,
                tenant_id = WriteTenant,
                diary_entry_id = row.DiaryEntryId,
                project_personnel_id = row.ProjectPersonnelId,
                was_present = row.WasPresent,
                reason = row.Reason,
                created_at = nowIso,
                updated_at = nowIso
            };
            return await PostAsync<DiaryPersonnel>("/rest/v1/diary_personnel", payload)
                   ?? throw new InvalidOperationException("Insert diary_personnel returned no row.");
        }
        else
        {
            var patch = new
            {
                was_present = row.WasPresent,
                reason = row.Reason,
                updated_at = nowIso
            };
            return await PatchAsync<DiaryPersonnel>(
                       $"/rest/v1/diary_personnel?id=eq.{row.Id}", patch)
                   ?? row;
        }
    }

    /// <summary>
    /// Upsert the per-target section-visibility settings into
    /// diary_project_settings, merging on duplicates. Last save wins.
    /// </summary>
    public async Task UpsertProjectSectionsAsync(Guid targetId, string sectionsJson, bool lockedByPm)
    {
        var userId = await _read.GetCurrentUserIdAsync();
        var nowIso = DateTime.UtcNow.ToString("o");

        // No id is sent. merge-duplicates makes an insert that conflicts with an existing row on
        // the table's unique key update that row instead of failing.
        var payload = new
        {
            target_id = targetId,
            tenant_id = WriteTenant,
            sections = sectionsJson,
            sections_locked_by_pm = lockedByPm,
            updated_at = nowIso,
            updated_by = userId
        };

        using var http = _supabase.CreateAuthenticatedHttp();
        // return=minimal asks for no body, so nothing is parsed and the method returns nothing.
        http.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/diary_project_settings", content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"UpsertProjectSectionsAsync failed: {(int)resp.StatusCode} {err}");
        }
    }

    /// <summary>
    /// Each call builds its own client with return=representation, so the body carries the inserted
    /// rows as a JSON array. A non-success status throws with the text "POST {path} failed:
    /// {status} {body}", which UpsertEntryAsync relies on to spot a 409. The result is null at
    /// runtime when the echo can't be parsed, which is why every caller applies ??.
    /// </summary>
    private async Task<T> PostAsync<T>(string path, object payload) where T : class
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync(path, content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"POST {path} failed: {(int)resp.StatusCode} {err}");
        }
        return await ParseFirstAsync<T>(resp);
    }

    /// <summary>
    /// Works like PostAsync but with PATCH. A filter that matches no rows still succeeds with an
    /// empty array, so the result is null instead of an error.
    /// </summary>
    private async Task<T> PatchAsync<T>(string path, object payload) where T : class
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync(path, content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"PATCH {path} failed: {(int)resp.StatusCode} {err}");
        }
        return await ParseFirstAsync<T>(resp);
    }

    /// <summary>
    /// Parse the first element of a Supabase "return=representation" body into
    /// <typeparamref name="T"/>. Returns null when the body can't be parsed
    /// (empty list, non-JSON, schema drift) so the caller can decide how to
    /// recover.
    /// </summary>
    private static async Task<T?> ParseFirstAsync<T>(HttpResponseMessage resp) where T : class
    {
        try
        {
            var raw = await resp.Content.ReadAsStringAsync();
            // Read under the models' [Column] names, as the typed Postgrest reads do.
            var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(raw,
                new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new Supabase.Postgrest.PostgrestContractResolver() });
            // "[]" gives null and a two-row array gives its first row; a JSON object instead of an
            // array fails to deserialise as a list and falls into the catch.
            return list is { Count: > 0 } ? list[0] : null;
        }
        catch (Exception ex)
        {
            // Expected fall-through: caller handles null.
            Helpers.Logger.Warn($"DiaryWriteService.ParseFirstAsync<{typeof(T).Name}> ignored: {ex.Message}");
            return null;
        }
    }
}

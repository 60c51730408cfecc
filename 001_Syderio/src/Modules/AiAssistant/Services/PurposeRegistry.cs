using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Canonical list of content purposes the user assigns to drive folders during
/// boarding.
///
/// Three layers drive what the UI shows + what the assistant
/// is allowed to do:
///
/// 1. **Always required** — every business has email, diary entries, site
///    photos and meetings. The boarding wizard can't finish with any of these
///    unassigned.
/// 2. **Optional** — Voice notes, Instructions, NCRs and the like, plus a few
///    starter-specific purposes.
/// 3. **Optional, role-gated** — Invoices and personnel docs, owner only.
/// </summary>
public static class PurposeRegistry
{
    /// <summary>
    /// Returns the purposes available for the given starter template, adding
    /// the role-gated ones when the user is the owner.
    /// </summary>
    public static IReadOnlyList<PurposeDef> ForStarter(string starter, bool isOwner)
    {
        // Order matters to consumers that list these in sequence: required first, then universal
        // optional, then starter-specific, then owner-only last.
        var list = new List<PurposeDef>();

        // Always required across every starter — every business has comms.
        list.Add(new("emails",      "Emails",        "Where archived project emails land.", Required: true,  RoleGated: false));
        list.Add(new("diary",       "Diary entries", "Daily site-diary entries, photos + registers.", Required: true, RoleGated: false));
        list.Add(new("photos_site", "Site photos",   "Photos taken on site (Diary + ad-hoc).", Required: true, RoleGated: false));
        list.Add(new("meetings",             "Meetings",            "Meeting minutes + auto-imported recordings land here.", Required: true, RoleGated: false));

        // Universal optional — the wizard surfaces them as 'skip if you don't use them'.
        list.Add(new("voice_notes",          "Voice notes",         "Phone-recorded voice notes from site.", Required: false, RoleGated: false));
        list.Add(new("meeting_recordings",   "Meeting recordings",  "Audio of meetings (mirrored from the phone).", Required: false, RoleGated: false));
        list.Add(new("instructions",         "Instructions",        "Site instructions issued to the contractor.", Required: false, RoleGated: false));
        list.Add(new("ncrs",                 "NCRs",                "Non-conformance reports.", Required: false, RoleGated: false));
        list.Add(new("approvals",            "Approvals",           "Inspection requests + approval records.", Required: false, RoleGated: false));
        list.Add(new("programme",            "Programme",           "MS Project programme files for the site diary.", Required: false, RoleGated: false));

        // Construction-bundle "logsheets" — only meaningful for CYVENIX / ISO /
        // generic / ai-custom starters.
        if (starter == "cyvenix-6-stage" || starter == "iso-19650" ||
            starter == "ai-custom"     || starter == "generic")
            list.Add(new("logsheets", "Personnel logsheets", "Per-person monthly site logsheets.", Required: false, RoleGated: false));

        // Agri-only: livestock records.
        if (starter == "agri-farm")
            list.Add(new("livestock", "Livestock", "Animal records, health, breeding, sales.", Required: false, RoleGated: false));

        // Role-gated — owner only.
        if (isOwner)
        {
            list.Add(new("invoices",  "Invoices",       "PDF invoices + payment certificates.", Required: false, RoleGated: true));
            list.Add(new("personnel", "Personnel docs", "HR records linked to projects (NOT sensitive HR area).", Required: false, RoleGated: true));
        }

        return list;
    }

    /// <summary>
    /// Required and RoleGated are never both true for any entry built here.
    /// </summary>
    public sealed record PurposeDef(
        string Key,
        string Label,
        string Description,
        bool   Required,
        bool   RoleGated);
}

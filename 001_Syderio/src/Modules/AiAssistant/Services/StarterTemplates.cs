using System;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The built-in starter structures the assistant lets the user pick from. Each one yields a
/// <see cref="ProjectTemplate"/> of folder paths, each with an optional purpose.
/// </summary>
public static class StarterTemplates
{
    /// <summary>CYVENIX Standard Structure — six-stage consulting/professional-services structure.</summary>
    public static ProjectTemplate CyvenixSixStage() => new()
    {
        Version = 1, Starter = "cyvenix-6-stage",
        Folders = new()
        {
            new() { Path = "01 Consulting Tender", Purpose = "tender" },
            new() { Path = "02 Correspondence" },
            new() { Path = "02 Correspondence/01 Emails", Purpose = "emails" },
            new() { Path = "02 Correspondence/02 Letters", Purpose = "letters" },
            new() { Path = "03 Meetings", Purpose = "meetings" },
            new() { Path = "04 Information from Client", Purpose = "client_info" },
            new() { Path = "05 Reports & Documents", Purpose = "reports" },
            new() { Path = "05 Reports & Documents/01 Stage 1 Inception", Purpose = "stage_1_inception" },
            new() { Path = "05 Reports & Documents/02 Stage 2 Concept", Purpose = "stage_2_concept" },
            new() { Path = "05 Reports & Documents/03 Stage 3 Design Development", Purpose = "stage_3_design_development" },
            new() { Path = "05 Reports & Documents/04 Stage 4 Documentation", Purpose = "stage_4_documentation" },
            new() { Path = "05 Reports & Documents/05 Stage 5 Contract Admin", Purpose = "stage_5_contract_admin" },
            new() { Path = "05 Reports & Documents/06 Stage 6 Close Out", Purpose = "stage_6_close_out" },
            new() { Path = "06 Design", Purpose = "design" },
            new() { Path = "06 Design/01 Drawings", Purpose = "drawings" },
            new() { Path = "06 Design/02 Calculations", Purpose = "design_calculations" },
            new() { Path = "06 Design/03 Specifications", Purpose = "design_specifications" },
            new() { Path = "07 Construction Phase", Purpose = "construction_root" },
            new() { Path = "07 Construction Phase/01 Contract Documents" },
            new() { Path = "07 Construction Phase/02 Programme", Purpose = "programme" },
            new() { Path = "07 Construction Phase/03 Certificates", Purpose = "invoices" },
            new() { Path = "07 Construction Phase/04 Variations" },
            new() { Path = "07 Construction Phase/05 Instructions & NCRs", Purpose = "registers" },
            new() { Path = "07 Construction Phase/06 Diary", Purpose = "diary" },
            new() { Path = "07 Construction Phase/07 Inspections", Purpose = "approvals_requests" },
            new() { Path = "07 Construction Phase/08 Photos", Purpose = "photos_site" },
            new() { Path = "07 Construction Phase/09 Health & Safety", Purpose = "health_safety" },
            new() { Path = "07 Construction Phase/10 Quality" },
            new() { Path = "07 Construction Phase/16 Personnel Log Sheets", Purpose = "logsheets" },
            new() { Path = "08 Close Out", Purpose = "closeout" },
            new() { Path = "08 Close Out/01 As-Built Drawings", Purpose = "as_builts" },
            new() { Path = "08 Close Out/02 Handover Documents" },
            new() { Path = "08 Close Out/03 Final Account" },
        }
    };

    /// <summary>ISO 19650 common data environment — four states (WIP / Shared / Published / Archived).</summary>
    public static ProjectTemplate Iso19650() => new()
    {
        Version = 1, Starter = "iso-19650",
        Folders = new()
        {
            new() { Path = "00 Project Admin" },
            new() { Path = "00 Project Admin/01 Contracts", Purpose = "contracts" },
            new() { Path = "00 Project Admin/02 Correspondence", Purpose = "emails" },
            new() { Path = "00 Project Admin/03 Meetings", Purpose = "meetings" },
            new() { Path = "00 Project Admin/04 Invoices", Purpose = "invoices" },
            new() { Path = "01 WIP — Work in Progress", Purpose = "wip" },
            new() { Path = "01 WIP — Work in Progress/Drawings", Purpose = "drawings" },
            new() { Path = "01 WIP — Work in Progress/Calculations", Purpose = "design_calculations" },
            new() { Path = "01 WIP — Work in Progress/Models" },
            new() { Path = "02 Shared", Purpose = "shared" },
            new() { Path = "02 Shared/For Coordination" },
            new() { Path = "02 Shared/For Information" },
            new() { Path = "03 Published", Purpose = "published" },
            new() { Path = "03 Published/Drawings Issued" },
            new() { Path = "03 Published/Reports Issued", Purpose = "reports" },
            new() { Path = "04 Archived", Purpose = "archive" },
            new() { Path = "05 Site", Purpose = "construction_root" },
            new() { Path = "05 Site/Diary", Purpose = "diary" },
            new() { Path = "05 Site/Photos", Purpose = "photos_site" },
            new() { Path = "05 Site/Instructions & NCRs", Purpose = "registers" },
            new() { Path = "06 Close Out", Purpose = "closeout" },
        }
    };

    /// <summary>Agricultural Project — Afrikaans-named farm-operations structure (livestock, inputs, harvest, SA context).</summary>
    public static ProjectTemplate AgriFarm() => new()
    {
        Version = 2, Starter = "agri-farm",
        Folders = new()
        {
            new() { Path = "00 Plaas Admin" },
            new() { Path = "00 Plaas Admin/Korrespondensie", Purpose = "emails" },
            new() { Path = "00 Plaas Admin/Vergaderings", Purpose = "meetings" },
            new() { Path = "00 Plaas Admin/Kontrakte", Purpose = "contracts" },
            new() { Path = "00 Plaas Admin/Finansies", Purpose = "invoices" },
            new() { Path = "01 Lande & Kampe", Purpose = "fields" },
            new() { Path = "01 Lande & Kampe/Kaarte" },
            new() { Path = "01 Lande & Kampe/Grondontleding" },
            new() { Path = "02 Diere", Purpose = "livestock" },
            new() { Path = "02 Diere/Gesondheid" },
            new() { Path = "02 Diere/Teelt" },
            new() { Path = "02 Diere/Verkope" },
            new() { Path = "03 Insette", Purpose = "inputs" },
            new() { Path = "03 Insette/Saad" },
            new() { Path = "03 Insette/Kunsmis" },
            new() { Path = "03 Insette/Chemikalieë" },
            new() { Path = "03 Insette/Brandstof" },
            new() { Path = "04 Oes", Purpose = "harvest" },
            new() { Path = "04 Oes/Opbrengs" },
            new() { Path = "04 Oes/Berging" },
            new() { Path = "05 Verkope", Purpose = "sales" },
            new() { Path = "05 Verkope/Kontrakte" },
            new() { Path = "05 Verkope/Aflewerings" },
            new() { Path = "06 Foto's", Purpose = "photos_site" },
            new() { Path = "06 Foto's/Maandeliks" },
            new() { Path = "07 Stem-notas", Purpose = "voice_notes" },
            new() { Path = "08 Dagboek", Purpose = "diary" },
            new() { Path = "09 Verslae", Purpose = "reports" },
            new() { Path = "10 Personeel", Purpose = "personnel" },
        }
    };

    /// <summary>Generic Project — broad general-purpose default.</summary>
    public static ProjectTemplate Generic() => new()
    {
        Version = 2, Starter = "generic",
        Folders = new()
        {
            new() { Path = "01 Admin" },
            new() { Path = "01 Admin/Correspondence", Purpose = "emails" },
            new() { Path = "01 Admin/Meetings", Purpose = "meetings" },
            new() { Path = "01 Admin/Contracts", Purpose = "contracts" },
            new() { Path = "02 Documents", Purpose = "reports" },
            new() { Path = "02 Documents/Drawings", Purpose = "drawings" },
            new() { Path = "03 Photos", Purpose = "photos_site" },
            new() { Path = "04 Voice notes", Purpose = "voice_notes" },
            new() { Path = "05 Finance", Purpose = "invoices" },
            new() { Path = "06 Diary", Purpose = "diary" },
            new() { Path = "07 Close out", Purpose = "closeout" },
        }
    };

    /// <summary>AI/Custom structure — a blank slate with no folders.</summary>
    public static ProjectTemplate Empty() => new()
    {
        Version = 2, Starter = "ai-custom",
        Folders = new()
    };
}

/*
 * Turns a cloned company filing template into a ProjectTemplate snapshot. TemplateIdentity derives
 * a "company:" key from the template folder's last path segment. Build walks every nested folder
 * of the cloned project, records each as a forward-slash relative path, and binds each known
 * purpose to the first of its candidate folders that exists. The identity Build receives is stored
 * as Starter and in the notes, so the snapshot records its source template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.TimeTracker.ProjectSetup.Services
{
    internal static class CompanyFilingSnapshot
    {
        internal static string TemplateIdentity(string templatePath)
        {
            // Separators are trimmed first because GetFileName returns an empty string for a
            // trailing slash: "C:\Templates\Acme\" becomes "C:\Templates\Acme", then "Acme",
            // giving "company:Acme".
            var name = Path.GetFileName(templatePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // Throws rather than returning a bare "company:" key when no final segment remains, as
            // with an empty path.
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("The selected filing template has no identity.");
            return "company:" + name;
        }

        internal static ProjectTemplate Build(string templateIdentity, string projectRoot)
        {
            if (string.IsNullOrWhiteSpace(templateIdentity))
                throw new InvalidOperationException("The selected filing template identity is missing.");
            if (!Directory.Exists(projectRoot))
                throw new DirectoryNotFoundException("The cloned project folder is not available: " + projectRoot);

            // The root is made absolute and trimmed so GetRelativePath yields paths without a
            // leading separator.
            var root = Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // With root "C:\P", the folder "C:\P\02 Correspondence\01 Emails" becomes "02
            // Correspondence/01 Emails". Paths rejected by IsSafeRelativePath are dropped here, so
            // they can never be bound to a purpose. The case-insensitive sort keeps the folder
            // list order stable between runs.
            var folders = Directory
                .GetDirectories(root, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(ProjectSetupPolicy.IsSafeRelativePath)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var purposes = new Dictionary<string, PurposeBinding>(StringComparer.OrdinalIgnoreCase);
            // Candidates are tried in listed order, and the first one that matches any folder
            // wins. If both "00 General/Correspondence/Email" and "02 Correspondence/01 Emails"
            // exist, "emails" binds to the first. A purpose with no matching folder is left out of
            // the dictionary.
            foreach (var (purpose, candidates) in PurposeCandidates)
            {
                var bound = candidates
                    .Select(candidate => folders.FirstOrDefault(path => SamePath(path, candidate)))
                    .FirstOrDefault(path => path is not null);
                // The bound value is the folder's spelling as found on disk, not the candidate's
                // spelling.
                if (bound is not null)
                    purposes[purpose] = new PurposeBinding { Path = bound, SetBy = "company-template-snapshot" };
            }

            // Folders holds every safe folder, bound or not, and snapshot_folder_count always
            // equals its length.
            return new ProjectTemplate
            {
                Version = 2,
                Starter = templateIdentity,
                Folders = folders.Select(path => new TemplateFolder { Path = path }).ToList(),
                Purposes = purposes,
                Notes = new Dictionary<string, object?>
                {
                    ["template_identity"] = templateIdentity,
                    ["snapshot_kind"] = "cloned-company-template",
                    ["snapshot_folder_count"] = folders.Count,
                }
            };
        }

        /// <summary>
        /// Backslashes become forward slashes, outer slashes are stripped and case is ignored, so
        /// "02 correspondence/" matches "02 Correspondence".
        /// </summary>
        private static bool SamePath(string left, string right)
            => string.Equals(left.Replace('\\', '/').Trim('/'), right.Replace('\\', '/').Trim('/'), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Several purposes share candidates: meetings and meeting_recordings, diary and
        /// voice_notes, invoices and certificates. One folder can therefore be bound to more than
        /// one purpose.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> PurposeCandidates =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["emails"] = ["00 General/Correspondence/Email", "02 Correspondence/01 Emails"],
                ["correspondence"] = ["00 General/Correspondence", "02 Correspondence", "07 Construction Phase/01 Correspondence"],
                ["letters"] = ["00 General/Correspondence/Letters"],
                ["meetings"] = ["00 General/Meetings", "03 Meetings"],
                ["meeting_recordings"] = ["00 General/Meetings", "03 Meetings"],
                ["site_meetings"] = ["05 Stage 5 - Contract Administration & Inspection/Site Meetings", "07 Construction Phase/04 Meetings"],
                ["diary"] = ["05 Stage 5 - Contract Administration & Inspection/Diary", "07 Construction Phase/06 Diary"],
                ["voice_notes"] = ["05 Stage 5 - Contract Administration & Inspection/Diary", "07 Construction Phase/06 Diary"],
                ["photos_site"] = ["05 Stage 5 - Contract Administration & Inspection/Photos", "07 Construction Phase/08 Photos"],
                ["instructions"] = ["05 Stage 5 - Contract Administration & Inspection/Site Instructions", "07 Construction Phase/05 Site Instructions"],
                ["programme"] = ["05 Stage 5 - Contract Administration & Inspection/Contractor Programme", "07 Construction Phase/02 Contractor's Programme"],
                ["invoices"] = ["05 Stage 5 - Contract Administration & Inspection/Certificates", "07 Construction Phase/03 Certificates"],
                ["certificates"] = ["05 Stage 5 - Contract Administration & Inspection/Certificates", "07 Construction Phase/03 Certificates"],
                ["health_safety"] = ["05 Stage 5 - Contract Administration & Inspection/OHS", "07 Construction Phase/14 OHS"],
                ["logsheets"] = ["05 Stage 5 - Contract Administration & Inspection/Personnel Log Sheets", "07 Construction Phase/16 Personnel Log Sheets"],
                ["ncrs"] = ["05 Stage 5 - Contract Administration & Inspection/NCR's"],
                ["claims"] = ["05 Stage 5 - Contract Administration & Inspection/Claims", "07 Construction Phase/15 Claims"],
                ["drawings"] = ["03 Stage 3 - Design Development/Design Files/Drawings", "06 Design/09 Drawings", "05 Stage 5 - Contract Administration & Inspection/Drawings Issued", "07 Construction Phase/11 Issued to Contractor"],
                ["as_builts"] = ["06 Stage 6 - Close-Out/As-Builts", "07 Construction Phase/20 As-Builts"],
                ["materials"] = ["05 Stage 5 - Contract Administration & Inspection/Materials", "07 Construction Phase/09 Materials"],
            };
    }
}

using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Syderio.Data;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>
    /// The live body of <see cref="IOwnerSetupLocal"/> - the only thing in this
    /// folder that knows <see cref="TimesheetSync"/>'s bool returns exist. Every
    /// operation here is strict: a refused db statement becomes
    /// <c>LocalRefusedException</c>, every other exception escapes, and no
    /// bool crosses out.
    /// </summary>
    public sealed class TimesheetSyncOwnerSetupLocal : IOwnerSetupLocal
    {
        // ---- CONTRACT "The page" - the assembly the page works against ------------

        private readonly TimesheetSync _sync;

        // Records a folder as a project root so the Scanner attributes work in it.
        // May be null where no shared database is configured - then there are no
        // roots to record and the link is inert (CONTRACT "Folder linkage").
        private readonly SyderioDatabase? _db;

        public TimesheetSyncOwnerSetupLocal(TimesheetSync sync, SyderioDatabase? db)
        {
            _sync = sync ?? throw new ArgumentNullException(nameof(sync));
            _db = db;
        }

        // ---- Local projects ------------------------------------------------------

        // STRICT: "LocalRefusedException to distinguish refused from failed" (CONTRACT "Local
        // interface"). Every other exception escapes unchanged.
        /// <inheritdoc />
        public IReadOnlyList<LocalAddOutcome> AddProjects(IReadOnlyList<LocalProjectRow> rows)
        {
            // Name, department, company and project manager - the columns the
            // dialog asks for.
            return _sync.AddProjectsStrict(
                    rows.Select(r => (r.Name, r.Department, r.Company, r.ProjectManager))
                        .ToList())
                .Select(o => new LocalAddOutcome(o.Item1, o.Item2, o.Item3))
                .ToList();
        }

        /// <inheritdoc />
        public void RemoveProject(int id, string name)
        {
            _sync.RemoveProjectStrict(id, name);
        }

        // ---- Company Dictionary (the shared settings document) -------------------

        /// <inheritdoc />
        public void EnsureCompanyDepartments(string company, IEnumerable<string> departments)
        {
            // Loaded once; new links are added to this list so a department repeated in the input
            // is only added once.
            List<CompanyDepartment> links = _sync.GetCompanyDepartments();
            bool changed = false;
            // Blank department names are skipped; the company name is not checked and is stored as
            // given.
            foreach (string department in departments.Where(d => !string.IsNullOrWhiteSpace(d)))
            {
                // Keyed case-insensitively on the same two columns the document stores.
                bool linked = links.Any(cd =>
                    cd.Company.Equals(company, StringComparison.OrdinalIgnoreCase)
                    && cd.Department.Equals(department, StringComparison.OrdinalIgnoreCase));
                if (!linked)
                {
                    links.Add(new CompanyDepartment { Company = company, Department = department });
                    changed = true;
                }
            }
            // Nothing is saved unless something was added, so calling this again with the same
            // input causes no write.
            if (changed)
            {
                _sync.SaveCompanyDepartments(links);
            }
        }

        // ---- The folder link -----------------------------------------------------

        // Records each rooted folder as a project root once (CONTRACT "Folder
        // linkage"); nothing happens without a shared database.
        /// <inheritdoc />
        public void EnsureProjectRoots(IEnumerable<string> folders)
        {
            if (_db == null)
            {
                return;
            }
            // Per folder, and only rooted paths with a folder name. De-duped against
            // the roots already recorded, case-insensitively and ignoring trailing
            // separators.
            HashSet<string> known = new HashSet<string>(
                _db.GetProjectRoots().Select(r => (r.Path ?? "").TrimEnd('\\', '/')),
                StringComparer.OrdinalIgnoreCase);
            foreach (string folder in folders)
            {
                string path = (folder ?? "").TrimEnd('\\', '/');
                // Relative paths are skipped; a drive root such as C:\ becomes "C:" after trimming
                // and is not rooted, so it is skipped too.
                if (path.Length == 0 || !Path.IsPathRooted(path) || known.Contains(path))
                {
                    continue;
                }
                string? name = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                // Source = extract: the same marker the local folder picker writes.
                _db.AddProjectRoot(path, name, null, "extract");
                // Added to the set so a duplicate later in the same input is not recorded twice.
                known.Add(path);
            }
        }
    }
}

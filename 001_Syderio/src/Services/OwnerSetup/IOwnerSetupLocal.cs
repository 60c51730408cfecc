using System.Collections.Generic;
using Syderio.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Services.CompanyJoin;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>
    /// The local side of owner setup: projects, departments and project roots on this machine.
    /// </summary>
    public interface IOwnerSetupLocal
    {
        /// <summary>
        /// Returns one outcome for each row given.
        /// </summary>
        IReadOnlyList<LocalAddOutcome> AddProjects(IReadOnlyList<LocalProjectRow> rows);
        /// <summary>
        /// Removes the project by both its id and its name.
        /// </summary>
        void RemoveProject(int id, string name);
        /// <summary>
        /// Adds any of the given departments the company does not have yet.
        /// </summary>
        void EnsureCompanyDepartments(string company, IEnumerable<string> departments);
        /// <summary>
        /// Makes sure each folder is registered as a project root.
        /// </summary>
        void EnsureProjectRoots(IEnumerable<string> folders);
    }
}

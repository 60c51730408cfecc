using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>How a project creation in the cloud came out.</summary>
    public enum CloudCreateKind { Created, Replayed, AlreadyExists, Refused, Unknown }

    /// <summary>
    /// The cloud side of owner setup: the company, its projects, and their folders.
    /// </summary>
    public interface IOwnerSetupCloud
    {
        /// <summary>
        /// Finds the company for a tenant.
        /// </summary>
        Task<CloudCompany> ResolveCompanyAsync(Guid tenant, string companyName, CancellationToken ct);
        /// <summary>
        /// The same request id lets a retry come back as Replayed rather than a second project.
        /// </summary>
        Task<CloudCreateResult> CreateProjectAsync(Guid requestId, string name, CloudCompany company, CancellationToken ct);
        /// <summary>
        /// Marks the setup request done for this machine. False means the cloud did not accept it.
        /// </summary>
        Task<bool> CompleteSetupRequestAsync(Guid requestId, string machine, CancellationToken ct);
        /// <summary>
        /// Links a project to its folder. The folder path must be absolute.
        /// </summary>
        Task<bool> LinkFolderAsync(Guid tenant, Guid projectId, string absoluteFolder, CancellationToken ct);
    }
}

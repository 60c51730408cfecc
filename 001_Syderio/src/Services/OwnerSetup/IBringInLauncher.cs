/*
 * Opens a folder asynchronously and returns a BringInLaunchResult.
 */
using System.Threading.Tasks;

namespace Syderio.Services.OwnerSetup
{
    public interface IBringInLauncher
    {
        Task<BringInLaunchResult> OpenAsync(string folder);
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>
    /// Ready alone means the drive is usable now.
    /// </summary>
    public enum DriveSetupOutcome { Ready, NeedsRestart, NeedsAdmin, Declined, Failed }

    /// <summary>The company drive step: what is there now, which letters are offered, and setting it up.</summary>
    public interface IDriveSetupStep
    {
        /// <summary>
        /// The drive as it stands now, before any change.
        /// </summary>
        DriveState Current();
        IReadOnlyList<char> OfferedLetters();
        /// <summary>
        /// Progress reports readable steps. Cancellation comes through ct.
        /// </summary>
        Task<DriveSetupResult> EnsureAsync(char letter, IProgress<string> progress, CancellationToken ct);
    }
}

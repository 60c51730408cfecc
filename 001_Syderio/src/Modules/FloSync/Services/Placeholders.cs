/*
 * Declares the sources that open streams for placeholder files and the shell registrar for sync
 * roots. It also declares the enumerations for on-demand mode, pin state, identity reads, repairs,
 * placeholder states and tombstone actions.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    public interface IPlaceholderSource
    {
        Task<Stream> OpenReadAsync(string relativePath, CancellationToken ct);
    }

    /// <summary>
    /// A ranged source must also supply the whole-file OpenReadAsync it inherits. The overload adds
    /// an offset and a length, both 64-bit.
    /// </summary>
    public interface IRangedPlaceholderSource : IPlaceholderSource
    {
        Task<Stream> OpenReadAsync(string relativePath, long offset, long length, CancellationToken ct);
    }

    /// <summary>
    /// FindId returns a string id for a root path, and Unregister takes a string id.
    /// </summary>
    public interface ISyncRootShellRegistrar
    {
        string FindId(string rootPath);
        void Register(SyncRootShellInfo info);
        void Unregister(string id);
    }

    public enum OnDemandMode
    {
        Off = 0,
        Starting = 1,
        On = 2,
        Blocked = 3
    }

    public enum PinState
    {
        None = 0,
        Pinned = 1,
        Unpinned = 2
    }

    public enum PlaceholderIdentityRead
    {
        Ok = 0,
        NotRead = 1,
        MetadataUnreadable = 2
    }

    public enum PlaceholderRepairOutcome
    {
        Remade = 0,
        Removed = 1,
        Waits = 2,
        Failed = 3
    }

    public enum PlaceholderState
    {
        NotPlaceholder = 0,
        Placeholder = 1,
        Partial = 2,
        Hydrated = 3
    }

    public enum TombstoneAction
    {
        None = 0,
        RemovePlaceholder = 1,
        DeleteFile = 2,
        KeepChanged = 3,
        RemoveEmptyFolder = 4
    }
}

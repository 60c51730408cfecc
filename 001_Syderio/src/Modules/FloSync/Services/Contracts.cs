/*
 * Declares the interfaces through which FloSync services reach access lists, folder security,
 * cloud deletion, device and engine reads, list mirroring, engine holds and folder listings.
 * Several of them, such as the device and engine reads, the list mirror and the access save, take
 * the current UTC time as an argument instead of reading a clock themselves. The caller therefore
 * decides what time each call sees.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    public interface IAccessStore
    {
        bool CanWrite { get; }
        AccessRead Read();
        AccessSaveResult Save(IReadOnlyDictionary<string, IReadOnlyList<string>> changed, string changedBy, DateTime nowUtc, bool isOwner);
    }

    public interface IBoxSecurity
    {
        string Lock(string folder);
        bool IsLocked(string folder);
        string Capture(string folder);
        /// <summary>
        /// The sddl argument is a Windows security descriptor in its SDDL text form.
        /// </summary>
        string Restore(string folder, string sddl);
    }

    public interface ICloudDeleter
    {
        string Name { get; }
        Task<CloudPathDeleteOutcome> DeletePathsEverywhereAsync(FloSyncFolder entry, IReadOnlyList<string> relativePaths, string requestId, CancellationToken ct);
        void ClearDeleteBlock(FloSyncFolder entry);
    }

    public interface ICloudDeviceSource
    {
        CloudDeviceRead Read(DateTime nowUtc);
    }

    public interface ICompanyEngineSource
    {
        CompanyEngineRead Read(DateTime nowUtc);
    }

    public interface IFloSyncCloudListMirror
    {
        CloudListMirrorResult Run(CloudListMirrorInput input, DateTime nowUtc);
    }

    public interface IFloSyncHoldEngine
    {
        Task<FloSyncEngineHold> GetHoldAsync(CancellationToken ct);
        Task<FloSyncEngineHold> SetHoldAsync(DateTime untilUtc, CancellationToken ct);
        Task<FloSyncEngineHold> EndHoldAsync(CancellationToken ct);
    }

    public interface IFolderTree
    {
        IReadOnlyList<string> Children(string relativePath);
    }
}

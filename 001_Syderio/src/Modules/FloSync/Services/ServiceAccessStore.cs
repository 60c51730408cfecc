/*
 * Adapts FloSyncService to the access store a window uses. Writing is allowed only on desktop
 * sites. Save passes just the changes and the owner flag, ignoring changedBy and nowUtc.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>Lets a window see who has access and set it, straight through the
    /// service.</summary>
    public sealed class ServiceAccessStore : IAccessStore
    {
        private readonly FloSyncService _service;

        public ServiceAccessStore(FloSyncService service)
        {
            _service = service ?? throw new ArgumentNullException("service");
        }

        public bool CanWrite { get { return _service.Site.Kind == FloSyncSiteKind.Desktop; } }

        public AccessRead Read()
        {
            // The bare catch turns a failure of any type into AccessRead.Unreadable, so the window
            // gets a value rather than an exception.
            try { return _service.ReadAccess(); }
            catch { return AccessRead.Unreadable; }
        }

        public AccessSaveResult Save(
            IReadOnlyDictionary<string, IReadOnlyList<string>> changed,
            string changedBy,
            DateTime nowUtc,
            bool isOwner)
        {
            return _service.SaveAccess(changed, isOwner);
        }
    }
}

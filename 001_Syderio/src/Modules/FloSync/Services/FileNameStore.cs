/*
 * Reads and writes the computer name book kept in one file, handing each call to FloSyncNames.
 * ForSite makes a store for a site that can write only when the site is a desktop. Set refuses any
 * other store and passes the file's folder, not the file itself.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>The computer name book, read and set through its file. Only a PC
    /// may rename a computer.</summary>
    public sealed class FileNameStore : INameStore
    {
        private readonly string _file;
        private readonly bool _writable;

        public FileNameStore(string file, bool writable)
        {
            _file = file;
            _writable = writable;
        }

        public static FileNameStore ForSite(FloSyncSite site)
        {
            return new FileNameStore(FloSyncNames.FileFor(site), site.Kind == FloSyncSiteKind.Desktop);
        }

        public IReadOnlyDictionary<string, FloSyncNameEntry> Read()
        {
            return FloSyncNames.Read(_file);
        }

        public void Set(string deviceId, string name, string changedBy, DateTime nowUtc)
        {
            // Both checks run before anything touches the disk, so a read-only or fileless store
            // throws instead of writing.
            if (!_writable || _file == null)
                throw new InvalidOperationException("Computers can only be renamed from a PC.");

            FloSyncNames.Set(Path.GetDirectoryName(_file), deviceId, name, changedBy, nowUtc);
        }
    }
}

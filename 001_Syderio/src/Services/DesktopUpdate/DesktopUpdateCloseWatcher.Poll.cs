using System;
using System.IO;
using Syderio.Helpers;

namespace Syderio.Services.DesktopUpdate
{
    public sealed partial class DesktopUpdateCloseWatcher
    {
        /// <summary>
        /// One look at the close-request file: a fresh request written by SYSTEM or the
        /// Administrators, newer than the last one handled, asks the app to close once.
        /// A file that cannot be read is left for the next poll.
        /// </summary>
        internal void Poll()
        {
            try
            {
                string path = _paths.CloseRequestFile;
                if (!File.Exists(path)) return;
                DateTime written = File.GetLastWriteTimeUtc(path);
                bool trusted = _ownerTrusted(path);
                lock (_gate)
                {
                    if (!DesktopUpdateCloseRequest.ShouldAct(written, _utcNow(), trusted, _lastHandledWriteUtc))
                        return;
                    _lastHandledWriteUtc = written;
                }
                Logger.Info("[DesktopUpdate] the update service asked Syderio to close for an update.");
                _onCloseRequested();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logger.Info("[DesktopUpdate] the close request could not be read: " + ex.Message);
            }
        }
    }
}

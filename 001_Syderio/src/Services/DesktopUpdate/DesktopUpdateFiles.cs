using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Syderio.Helpers;

namespace Syderio.Services.DesktopUpdate
{
    /// <summary>
    /// File helpers for the small records the desktop update keeps.
    /// </summary>
    public static class DesktopUpdateFiles
    {
        /// <summary>
        /// Write-to-temp-then-rename, so a reader never sees a half-written
        /// record: on one volume, the named file holds either its contents before or
        /// its contents after the swap.
        /// <para>
        /// <c>File.Move(..., overwrite: true)</c> replaces the target in one step.
        /// </para>
        /// </summary>
        public static void WriteAtomic(string path, string text)
        {
            // The temp file is in the same folder, so the rename stays on one volume.
            string tmp = path + ".tmp";
            // Written without a byte-order mark.
            File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }
    }
}

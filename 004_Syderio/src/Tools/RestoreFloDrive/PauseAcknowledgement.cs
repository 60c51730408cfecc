/*
 * Records and checks completion receipts for pause attempts, one empty-named-by-GUID file per
 * token. Each token's receipt lives under the user's local folder as its 32-hex-digit GUID
 * followed by .ack. Exists only checks that the file is there, and Write creates it at most once.
 */
using System;
using System.IO;
using System.Text;

namespace Syderio.Tools.RestoreFloDrive
{
    /// <summary>Completion receipts for pause attempts.</summary>
    internal static class PauseAcknowledgement
    {
        internal static string Folder
        {
            get
            {
                return Path.Combine(RecoveryCoordinator.LocalFolder, "Drive Recovery Receipts");
            }
        }

        internal static bool Exists(string token)
        {
            Guid parsed;
            // A token that is not a GUID returns false instead of throwing. Guid.Empty is accepted
            // here, even though Write never creates a receipt for it.
            return Guid.TryParse(token, out parsed) && File.Exists(AcknowledgementPath(parsed));
        }

        internal static void Write(string token)
        {
            Guid parsed;
            if (!Guid.TryParse(token, out parsed) || parsed == Guid.Empty)
                throw new ArgumentException("Invalid pause receipt.");
            Directory.CreateDirectory(Folder);
            var path = AcknowledgementPath(parsed);
            // Existing receipts are accepted without accessing their payload, so
            // even a squatted/malformed file cannot permanently consume the retry.
            try
            {
                // CreateNew makes a second write for the same token throw; that exception is
                // ignored when the file exists, so repeated writes succeed. The timestamp written
                // here is never read back by this class.
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    writer.Write(DateTimeOffset.UtcNow.ToString("O"));
            }
            catch (IOException) when (File.Exists(path)) { }
        }

        private static string AcknowledgementPath(Guid token)
        {
            return Path.Combine(Folder, token.ToString("N") + ".ack");
        }
    }
}

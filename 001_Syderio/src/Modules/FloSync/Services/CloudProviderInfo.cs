using System;

// The supported cloud providers: the rclone backend of each, the key it is
// stored under, and what to call it. Pure, no clock, no file system, so the
// tests do not need a computer.
namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Each switch throws for a value outside the three providers, so a new provider must be added
    /// to every one of them.
    /// </summary>
    public static class CloudProviderInfo
    {
        // The rclone backend the connection is built on.
        public static string Backend(this CloudProvider p) => p switch
        {
            CloudProvider.GoogleDrive => "drive",
            CloudProvider.OneDrive => "onedrive",

            // A network storage share is written to by the smb backend.
            CloudProvider.Nas => "smb",

            _ => throw new ArgumentOutOfRangeException(nameof(p)),
        };

        // The key the provider is stored under and looked up by.
        public static string Key(this CloudProvider p) => p switch
        {
            CloudProvider.GoogleDrive => "googledrive",
            CloudProvider.OneDrive => "onedrive",
            CloudProvider.Nas => "nas",
            _ => throw new ArgumentOutOfRangeException(nameof(p)),
        };

        /// <summary>
        /// The text shown to the user; Key, not this, is what is stored.
        /// </summary>
        public static string DisplayName(this CloudProvider p) => p switch
        {
            CloudProvider.GoogleDrive => "Google Drive",
            CloudProvider.OneDrive => "OneDrive",

            // Not limited to a NAS device: any share the smb connection can
            // reach.
            CloudProvider.Nas => "Network storage",
            _ => throw new ArgumentOutOfRangeException(nameof(p)),
        };

        // True for the one that syncs to a network share instead of a cloud
        // drive.
        public static bool IsNetworkStorage(this CloudProvider p)
            => p == CloudProvider.Nas;

        /// <summary>
        /// Matches in any case; null for a null or unknown key, never a throw.
        /// </summary>
        public static CloudProvider? FromKey(string key)
        {
            // Walks every value, so the first whose key matches wins; keys must stay unique.
            foreach (CloudProvider p in Enum.GetValues(typeof(CloudProvider)))
                if (string.Equals(p.Key(), key, StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }
    }
}

/*
 * Returns a folder that was moved from Resilio by removing its entry from this computer's folder
 * list file. GiveBack refuses anyone who is not the owner and any site that is not a PC, then
 * finds the list file and hands it to GiveBackInFile. GiveBackInFile checks the owner and the
 * file's location again, reads the list, and rewrites it without the folder only when the folder
 * is there and is marked as taken over. Every outcome, including a thrown exception, comes back as
 * a FolderAddResult with a success flag and a message.
 */
using System;
using System.Linq;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Gives a folder that was moved from Resilio back to it, by taking its entry off the
    /// folder list on this computer.
    /// </summary>
    public static class FloSyncTakeoverList
    {
        /// <summary>What is said when the user is not the owner.</summary>
        public const string OwnerOnlyMessage = "Only the owner moves folders to FloSync or gives them back to Resilio";

        /// <summary>The owner's computer only.</summary>
        public static FolderAddResult GiveBack(FloSyncSite site, string id, bool isOwner)
        {
            if (!isOwner)
            {
                return new FolderAddResult(false, OwnerOnlyMessage, null);
            }
            // Only a Desktop site gets as far as looking up the list file; every other kind is
            // refused first.
            if (site.Kind != FloSyncSiteKind.Desktop)
            {
                return new FolderAddResult(false, "Folders can only be given back from a PC.", null);
            }
            string? file = FloSyncFolders.FileFor(site);
            if (file is null)
            {
                return new FolderAddResult(false, "The company folder for the folder list is not available.", null);
            }
            // The folder the file is checked against is the file's own directory.
            return GiveBackInFile(file, System.IO.Path.GetDirectoryName(file), id, isOwner);
        }

        /// <summary>
        /// This is public, so it repeats the owner check instead of relying on GiveBack having done
        /// it.
        /// </summary>
        public static FolderAddResult GiveBackInFile(string file, string folder, string id, bool isOwner)
        {
            if (!isOwner)
            {
                return new FolderAddResult(false, OwnerOnlyMessage, null);
            }
            if (!FloSyncFolders.IsAllowedFile(file, folder))
            {
                return new FolderAddResult(false, "The folder list file is not in the FloSync folder.", null);
            }
            try
            {
                var read = FloSyncFolders.Read(file);
                // Any read status other than Ok stops here and leaves the file unchanged, with a
                // message asking the user to retry.
                if (read.Status != FolderListStatus.Ok)
                {
                    return new FolderAddResult(false, "The folder list could not be read right now. Try again in a minute.", null);
                }
                // The id must match exactly: == on strings is ordinal and case-sensitive.
                var folder2 = read.Folders.FirstOrDefault(f => f.Id == id);
                if (folder2 is null)
                {
                    return new FolderAddResult(false, "That folder is not in the list.", null);
                }
                // A folder that is in the list but not marked Takeover is refused, so an ordinary
                // entry can't be removed this way.
                if (!folder2.Takeover)
                {
                    return new FolderAddResult(false, "That folder was not moved from Resilio.", null);
                }
                // Every entry with this id is left out, not only the first, and the Removed and
                // Extra parts of the list are written back as they were read.
                FloSyncFolders.WriteAtomic(file, read.Folders.Where(f => f.Id != id), read.Removed, read.Extra);
                return new FolderAddResult(true, "Given back.", folder2);
            }
            catch (Exception ex)
            {
                // Errors from reading the file and from writing it both end here as a failed
                // result carrying the exception's message.
                return new FolderAddResult(false, "Could not save the folder list: " + ex.Message, null);
            }
        }
    }
}

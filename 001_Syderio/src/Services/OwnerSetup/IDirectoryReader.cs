using System.Collections.Generic;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>Lists the folders under a path, so the window binds the listing as-is and a
    /// test can describe a computer without a window.</summary>
    public interface IDirectoryReader
    {
        /// <summary>
        /// Returns only folders, one level down from the path.
        /// </summary>
        IReadOnlyList<DirEntry> ListFolders(string path);
    }
}

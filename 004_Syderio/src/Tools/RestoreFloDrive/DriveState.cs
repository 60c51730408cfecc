namespace Syderio.Tools.RestoreFloDrive
{
    /// <summary>What recovery finds at Q: compared with the saved drive record.</summary>
    internal enum DriveState
    {
        /// <summary>Q: holds the saved volume: format, label and serial all match.</summary>
        Healthy,
        /// <summary>Nothing is mounted at Q:.</summary>
        Missing,
        /// <summary>Another volume holds the letter.</summary>
        Occupied,
        /// <summary>The volume at Q: could not be read.</summary>
        Unknown
    }
}

namespace Syderio.Services
{
    /// <summary>What noting a folder override found itself doing.</summary>
    public enum FolderOverrideOutcome { None, SingleCorrection, Learned, Reinforced, Removed }
}

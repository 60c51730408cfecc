namespace Syderio.Modules.FloSync.Services;

/// <summary>A Cloud Files call that failed, with the HRESULT it returned.</summary>
public sealed class CloudFilesException : IOException
{
    /// <summary>
    /// The HRESULT becomes the exception's HResult, which IsMetadataUnreadable reads back.
    /// </summary>
    public CloudFilesException(string function, int hresult)
        : base($"Cloud Files call {function} failed, HRESULT 0x{hresult:X8}.", hresult)
    {
    }
}

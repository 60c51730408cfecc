using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What a read from a share gave: the value, or the error and whether the file was
/// missing or access was denied.
/// </summary>
public sealed record ShareRead<T>(bool Ok, T? Value, string Error, bool Missing = false, bool Denied = false)
{
    /// <summary>
    /// A good read always carries an empty error and neither flag set.
    /// </summary>
    public static ShareRead<T> Good(T value) => new(true, value, "");

    /// <summary>
    /// Missing and denied are only set by the caller; a failure may carry neither.
    /// </summary>
    public static ShareRead<T> Failed(string error, bool missing = false, bool denied = false)
        => new(false, default, error, missing, denied);
}

/// <summary>
/// What a write to a share hit: nothing, or the error and whether access was denied or
/// the share was unreachable.
/// </summary>
public sealed record ShareWrite(bool Ok, string Error, bool Denied = false, bool Unreachable = false)
{
    /// <summary>
    /// One shared instance stands for every successful write.
    /// </summary>
    public static ShareWrite Done { get; } = new(true, "");
}

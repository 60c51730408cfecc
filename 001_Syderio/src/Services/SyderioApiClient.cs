using System.Net;
using System.Net.Http;

namespace Syderio.Services;

/// <summary>
/// A failed Syderio request. Its message is either the server's own or a
/// friendly one for the kind of failure, never the bare .NET text.
/// </summary>
public sealed class SyderioApiException : HttpRequestException
{
    /// <summary>
    /// A blank or whitespace server message falls back to the friendly text for the kind; a real
    /// one is trimmed and used as the message.
    /// </summary>
    public SyderioApiException(
        SyderioApiErrorKind kind,
        HttpStatusCode? statusCode = null,
        string? responseBody = null,
        int? retryAfterSeconds = null,
        Exception? innerException = null,
        string? friendly = null,
        bool fromSyderio = false)
        : base(
            string.IsNullOrWhiteSpace(friendly)
                ? SyderioApiClient.FriendlyMessage(kind)
                : friendly.Trim(),
            innerException,
            statusCode)
    {
        Kind = kind;
        ResponseBody = responseBody;
        RetryAfterSeconds = retryAfterSeconds;
        // The caller sets this; the constructor does not derive it from the status or body.
        IsFromSyderio = fromSyderio;
    }

    public SyderioApiErrorKind Kind { get; }
    public bool IsFromSyderio { get; }
    public string? ResponseBody { get; }
    /// <summary>
    /// Null when no retry wait is known; the seconds are passed in as given, not checked.
    /// </summary>
    public int? RetryAfterSeconds { get; }
}

// Stands in for the Supabase C# client's Gotrue exceptions (package "gotrue-csharp", not served by
// any registry): an auth request the server refused, with what the refusal means.
using Newtonsoft.Json.Linq;

namespace Supabase.Gotrue.Exceptions;

/// <summary>The kinds of refusal callers act on.</summary>
public static class FailureHint
{
    public enum Reason
    {
        Unknown,
        InvalidCredentials,
        ServerError,
    }

    public enum ErrorCode
    {
        Unknown,
        ValidationFailed,
    }
}

public class GotrueException : Exception
{
    private GotrueException(string message, int statusCode, FailureHint.Reason reason, FailureHint.ErrorCode errorCode)
        : base(message)
    {
        StatusCode = statusCode;
        Reason = reason;
        ErrorCode = errorCode;
    }

    /// <summary>The HTTP status the auth server answered with.</summary>
    public int StatusCode { get; }

    public FailureHint.Reason Reason { get; }

    public FailureHint.ErrorCode ErrorCode { get; }

    /// <summary>
    /// Reads GoTrue's error reply: error_code or error for the code, msg, error_description or
    /// message for the words. A 5xx is a server error; a 400 "invalid_grant" or
    /// "invalid_credentials" is a wrong email or password.
    /// </summary>
    internal static GotrueException FromReply(int statusCode, string body)
    {
        string code = "";
        string words = "";
        try
        {
            if (JToken.Parse(body) is JObject root)
            {
                code = First(root, "error_code", "error");
                words = First(root, "msg", "error_description", "message");
            }
        }
        catch (Newtonsoft.Json.JsonException)
        {
            words = body;
        }
        FailureHint.Reason reason =
            statusCode >= 500 ? FailureHint.Reason.ServerError
            : statusCode == 400 && (code == "invalid_grant" || code == "invalid_credentials") ? FailureHint.Reason.InvalidCredentials
            : FailureHint.Reason.Unknown;
        FailureHint.ErrorCode errorCode = code == "validation_failed"
            ? FailureHint.ErrorCode.ValidationFailed
            : FailureHint.ErrorCode.Unknown;
        string message = $"{statusCode} {code} {words}".Replace("  ", " ").Trim();
        return new GotrueException(message, statusCode, reason, errorCode);
    }

    private static string First(JObject root, params string[] names)
    {
        foreach (string name in names)
        {
            if (root[name]?.Type == JTokenType.String && root[name]!.ToString().Length > 0)
            {
                return root[name]!.ToString();
            }
        }
        return "";
    }
}

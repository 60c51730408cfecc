using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The link part that says who has the link: 32 random bytes, written as text a web address can
    /// carry. The cloud keeps only a hash of it, so there is no way to get the token back from the
    /// server.
    /// </summary>
    public static class ShareToken
    {
        /// <summary>Bytes of randomness in a token.</summary>
        public const int ByteCount = 32;

        /// <summary>Characters in a token: 32 bytes, base64url, without the "=" padding.</summary>
        public const int Length = 43;

        /// <summary>A new random token. Reads the operating system's secure random source.</summary>
        public static string New()
        {
            // 32 bytes give 256 bits, and base64url without padding writes them as 43 characters.
            var bytes = RandomNumberGenerator.GetBytes(ByteCount);
            try
            {
                return Base64Url(bytes);
            }
            finally
            {
                // The raw bytes are wiped from memory once the text has been made, even if
                // encoding throws.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        /// <summary>base64url: base64, "-" and "_" instead of "+" and "/", and no "=" padding at the end.</summary>
        public static string Base64Url(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// True when the token has the shape <see cref="New"/> gives: 43 base64url characters.
        /// </summary>
        public static bool IsWellFormed(string? token) =>
            token is not null && token.Length == Length
            && token.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');

        /// <summary>The hash the cloud row keeps instead of the token: SHA-256, lower-case hex, 64 characters.</summary>
        public static string HashOf(string token)
        {
            if (token is null)
                throw new ArgumentNullException(nameof(token));
            // A well-formed token is pure ASCII, so the hash is the same as over its UTF-8 bytes.
            var bytes = SHA256.HashData(Encoding.ASCII.GetBytes(token)); // token is plain ASCII letters and dashes
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// The address a link is given under: https, the public server host, then <c>/s/</c> and the
        /// token. <c>null</c> when the host is not set up yet or the token is not well formed.
        /// </summary>
        public static string? LinkFor(string? publicHost, string token)
        {
            var host = ShareHost.Clean(publicHost);
            if (host is null || !IsWellFormed(token))
                return null;
            return "https://" + host + "/s/" + token;
        }
    }
}

using System.Linq;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The company's public address for sharing: configuration, set by the superadmin and never
    /// written in code.
    /// </summary>
    public static class ShareHost
    {
        /// <summary>
        /// The host part, lower case, with no "https://" and no trailing slash, or <c>null</c> when the
        /// value is not a plain host: 1 to 253 characters, two or more dot-separated
        /// letters-digits-dashes pieces, each piece 1 to 63 characters and not starting or ending with
        /// a dash.
        /// </summary>
        public static string? Clean(string? publicHost)
        {
            if (string.IsNullOrWhiteSpace(publicHost))
                return null;
            var text = publicHost.Trim();
            // Only an http or https prefix is stripped; any other scheme leaves a colon behind and
            // fails the character check.
            if (text.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                text = text[8..];
            else if (text.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
                text = text[7..];
            // Lower-casing happens before the checks, so "Files.Example.COM" passes and is stored
            // in lower case.
            text = text.TrimEnd('/').ToLowerInvariant();

            if (text.Length is < 1 or > 253)
                return null;
            // A single label such as "localhost" is refused, because it has fewer than two pieces.
            var pieces = text.Split('.');
            if (pieces.Length < 2)
                return null;
            foreach (var piece in pieces)
            {
                if (piece.Length is < 1 or > 63)
                    return null;
                if (piece[0] == '-' || piece[^1] == '-')
                    return null;
                // A port, a path or an underscore fails here, so only a bare host name gets
                // through.
                if (!piece.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                    return null;
            }
            return text;
        }
    }
}

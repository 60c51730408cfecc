using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The optional link password. Only a salted PBKDF2 hash of it ever leaves this PC; this class
    /// does not keep the password itself.
    /// </summary>
    public static class SharePassword
    {
        /// <summary>PBKDF2 rounds with SHA-256.</summary>
        public const int Iterations = 200_000;

        /// <summary>
        /// 16 bytes of salt, so two owners with the same password get different stored values.
        /// </summary>
        public const int SaltBytes = 16;

        public const int HashBytes = 32;

        /// <summary>Length of the password the card suggests when a password is required.</summary>
        public const int SuggestedLength = 10;

        public const int MinLength = 6;

        public const int MaxLength = 100;

        /// <summary>The part of the stored value that names the method, so a later change is easy to spot.</summary>
        public const string Prefix = "pbkdf2";

        // No characters that are easy to mix up ("1" and "l", "0" and "O"), because the owner may
        // have to read the password out loud to someone.
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

        /// <summary>A new random password of <see cref="SuggestedLength"/> letters and numbers.</summary>
        public static string Suggest()
        {
            var sb = new StringBuilder(SuggestedLength);
            for (var i = 0; i < SuggestedLength; i++)
                sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
            return sb.ToString();
        }

        /// <summary>
        /// null when the password may be used; otherwise the plain sentence to show: 6 to 100
        /// characters, no control characters, no space at either end.
        /// </summary>
        public static string? Problem(string? password)
        {
            if (string.IsNullOrEmpty(password))
                return "Type a password, or use the suggested one.";
            if (password.Length < MinLength)
                return "A password needs at least " + MinLength + " characters.";
            if (password.Length > MaxLength)
                return "A password can have at most " + MaxLength + " characters.";
            if (password.Any(char.IsControl))
                return "A password cannot hold control characters.";
            // A password with a space inside it is allowed; only a space at either end is refused.
            if (password.Trim().Length != password.Length)
                return "A password cannot start or end with a space.";
            return null;
        }

        /// <summary>
        /// The stored value: <c>pbkdf2$&lt;iterations&gt;$&lt;salt, base64&gt;$&lt;hash, base64&gt;</c>,
        /// a different salt for every password.
        /// </summary>
        public static string Hash(string password)
        {
            if (password is null)
                throw new ArgumentNullException(nameof(password));
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            // The iteration count is written into the stored value, so Verify keeps working for
            // old hashes if Iterations changes.
            var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
            return Prefix + "$" + Iterations.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>True when the password matches a stored value made by <see cref="Hash"/>. The comparison takes the same time whether or not the passwords match.</summary>
        public static bool Verify(string? password, string? stored)
        {
            if (password is null || string.IsNullOrEmpty(stored))
                return false;
            var parts = stored.Split('$');
            if (parts.Length != 4 || parts[0] != Prefix)
                return false;
            // Verify uses the count stored in the value, not the constant.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) || iterations < 1)
                return false;
            try
            {
                var salt = Convert.FromBase64String(parts[2]);
                var expected = Convert.FromBase64String(parts[3]);
                // Bad lengths are refused before any hashing, so a short or padded value cannot
                // match.
                if (salt.Length != SaltBytes || expected.Length != HashBytes)
                    return false;
                var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, HashBytes);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException)
            {
                // Badly formed base64 counts as no match; it never throws to the caller.
                return false;
            }
        }
    }
}

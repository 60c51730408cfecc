using System;
using System.Text;
using Syderio.Data;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The real <see cref="IShareTokenStore"/>: one row per share in the app's
    /// own settings table, with the token sealed through <see cref="Dpapi"/>.
    ///
    /// A value that does not unseal for this account is nothing, a value that
    /// is not a well-formed token is nothing, and the clear text never rests
    /// in the table.
    /// </summary>
    public sealed class SyderioShareTokenStore : IShareTokenStore
    {
        /// <summary>Every share's token row starts with this.</summary>
        public const string KeyPrefix = "Share.Token.";

        readonly Func<string, string?> _get;
        readonly Action<string, string> _set;

        public SyderioShareTokenStore(SyderioDatabase db)
            : this(db.GetSetting, db.SetSetting)
        {
        }

        /// <summary>What the tests stand up: the table's own two calls, nothing else.</summary>
        internal SyderioShareTokenStore(Func<string, string?> get, Action<string, string> set)
        {
            _get = get ?? throw new ArgumentNullException(nameof(get));
            _set = set ?? throw new ArgumentNullException(nameof(set));
        }

        /// <summary>The row a share's token is kept at. "D" is the shape the ids travel in.</summary>
        public static string KeyFor(Guid shareId) => KeyPrefix + shareId.ToString("D");

        /// <summary>Seals and records. Anything that is not a share token is refused.</summary>
        public void Save(Guid shareId, string token)
        {
            if (!ShareToken.IsWellFormed(token))
                throw new ArgumentException("not a share token", nameof(token));

            // The token is ASCII only once IsWellFormed has passed.
            var raw = Encoding.ASCII.GetBytes(token);
            // Only the sealed bytes, in base64, ever reach the table; the plain bytes are wiped
            // even if sealing or writing throws.
            try { _set(KeyFor(shareId), Convert.ToBase64String(Dpapi.Protect(raw))); }
            finally { Array.Clear(raw); }
        }

        /// <summary>Null for no row, for damage, and for a row sealed under another account.</summary>
        public string? Load(Guid shareId)
        {
            try
            {
                var stored = _get(KeyFor(shareId));
                // An empty or blank row counts as no token.
                if (string.IsNullOrWhiteSpace(stored)) return null;
                // Bad base64, an Unprotect failure under another account, or a changed blob all
                // land in the catch and come back as null.
                var token = Encoding.ASCII.GetString(Dpapi.Unprotect(Convert.FromBase64String(stored)));
                // Even a row that unseals is refused unless it is a well-formed token.
                return ShareToken.IsWellFormed(token) ? token : null;
            }
            catch { return null; }
        }
    }
}

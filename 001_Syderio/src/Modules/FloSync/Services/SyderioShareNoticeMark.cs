using System;
using System.Globalization;
using Syderio.Data;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The real <see cref="IShareNoticeMark"/>: one row in the app's own
    /// settings table, kept apart from every share's token row with its own key.
    /// </summary>
    public sealed class SyderioShareNoticeMark : IShareNoticeMark
    {
        /// <summary>The one row the mark is kept under.</summary>
        public const string Key = "Share.Notice.LastEventId";

        readonly Func<string, string?> _get;
        readonly Action<string, string> _set;

        public SyderioShareNoticeMark(SyderioDatabase db)
            : this(db.GetSetting, db.SetSetting)
        {
        }

        /// <summary>What the tests stand up: the table's own two calls, nothing else.</summary>
        internal SyderioShareNoticeMark(Func<string, string?> get, Action<string, string> set)
        {
            // Unlike the token store, null delegates are not refused here; a call through one
            // throws, and Load and Save catch it.
            _get = get;
            _set = set;
        }

        public long? Load()
        {
            try
            {
                // NumberStyles.None rejects signs, spaces and separators, so "-5" or " 12" come
                // back as no mark.
                return long.TryParse(_get(Key), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                    ? id : null;
            }
            catch { return null; }
        }

        public void Save(long lastEventId)
        {
            // A failed write is dropped; the next Load returns the previous mark.
            try { _set(Key, lastEventId.ToString(CultureInfo.InvariantCulture)); }
            catch { }
        }
    }
}

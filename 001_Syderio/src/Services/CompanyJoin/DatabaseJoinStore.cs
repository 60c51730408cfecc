using System;
using Syderio.Data;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// Keeps the join flags in the database's Settings table. A database read that
    /// fails reads as not there and a failed write is dropped: the worst is that these
    /// comparisons run again.
    /// </summary>
    public sealed class DatabaseJoinStore : IJoinLocalStore
    {
        private readonly SyderioDatabase _db;

        public DatabaseJoinStore(SyderioDatabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public string? Get(string key)
        {
            // Any failure reads as not stored.
            try { return _db.GetSetting(key); } catch { return null; }
        }

        public void Set(string key, string value)
        {
            // A failed write is dropped; the next tick simply announces again.
            try { _db.SetSetting(key, value); } catch { }
        }
    }
}

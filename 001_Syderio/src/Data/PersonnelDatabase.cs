using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Syderio.Data
{
    /// <summary>
    /// SQLite-backed personnel store.
    /// </summary>
    public sealed class PersonnelDatabase : IDisposable
    {
        /// <summary>
        /// Written to _meta under schema_version each time the constructor runs CreateTables.
        /// </summary>
        private const int CURRENT_SCHEMA_VERSION = 1;
        private readonly SqliteConnection _connection;

        public string Path { get; }

        /// <summary>
        /// Creates the parent folder and opens one connection that lasts as long as this object. It
        /// then sets WAL journaling and a 5000 ms busy timeout, and creates any missing tables. A
        /// failure in any of these steps propagates out of the constructor.
        /// </summary>
        public PersonnelDatabase(string dbPath)
        {
            Path = dbPath;
            // Makes sure the folder exists before SQLite creates the file; CreateDirectory does
            // nothing when the folder is already there.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dbPath)!);
            // With Pooling=False, disposing the connection releases the file handle instead of
            // returning the connection to a pool.
            _connection = new SqliteConnection($"Data Source={dbPath};Pooling=False");
            _connection.Open();
            using (var pragma = _connection.CreateCommand())
            {
                // WAL lets readers continue while a writer commits, and busy_timeout makes a
                // locked database retry for up to 5 seconds before failing with SQLITE_BUSY.
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
                pragma.ExecuteNonQuery();
            }
            CreateTables();
        }

        /// <summary>
        /// Exposes the single open connection so other code can run its own commands on it; the
        /// connection is disposed along with this object.
        /// </summary>
        public SqliteConnection Connection => _connection;

        /// <summary>
        /// Default location for the personnel store on this machine.
        /// </summary>
        public static string ResolveDefaultPath()
        {
            // Builds the path under the current user's profile folder; nothing is created or
            // checked here.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return System.IO.Path.Combine(userProfile,
                "Prilebex Consulting",
                "Sensitive - Documents",
                "Syderio Sensitive Data",
                "Personnel",
                "personnel.db");
        }

        public static bool IsAccessibleAtDefaultPath()
        {
            // Returns false instead of throwing if resolving the path or checking for the file
            // fails.
            try { return File.Exists(ResolveDefaultPath()); }
            catch { return false; }
        }

        private void CreateTables()
        {
            using (var cmd = _connection.CreateCommand())
            {
                // Every statement uses IF NOT EXISTS, so running this against an existing database
                // leaves its tables, data and indexes untouched. The two indexes order each
                // person's rate and salary entries by effective_from, newest first.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS _meta (
  key TEXT PRIMARY KEY,
  value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS people (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  email TEXT NOT NULL UNIQUE,
  name TEXT NOT NULL,
  supabase_user_id TEXT,
  id_number TEXT,
  start_date TEXT,
  end_date TEXT,
  job_title TEXT,
  department TEXT,
  employment_type TEXT,
  contract_hours_per_day REAL NOT NULL DEFAULT 8.0,
  active INTEGER NOT NULL DEFAULT 1,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS rate_history (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  person_id INTEGER NOT NULL REFERENCES people(id),
  effective_from TEXT NOT NULL,
  chargeout_rate_per_hour REAL NOT NULL,
  source_notes TEXT,
  changed_by TEXT,
  changed_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_rate_person_date ON rate_history(person_id, effective_from DESC);

CREATE TABLE IF NOT EXISTS salary_history (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  person_id INTEGER NOT NULL REFERENCES people(id),
  effective_from TEXT NOT NULL,
  total_annual_cost REAL NOT NULL,
  working_hours_per_year_override REAL,
  working_hours_per_year_used REAL NOT NULL,
  cost_rate_per_hour REAL NOT NULL,
  monthly_gross REAL,
  benefits REAL,
  notes TEXT,
  changed_by TEXT,
  changed_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_salary_person_date ON salary_history(person_id, effective_from DESC);

CREATE TABLE IF NOT EXISTS banking (
  person_id INTEGER PRIMARY KEY REFERENCES people(id),
  bank_name TEXT, branch_code TEXT, account_number TEXT,
  account_type TEXT, account_holder TEXT, updated_at TEXT
);

CREATE TABLE IF NOT EXISTS address (
  person_id INTEGER PRIMARY KEY REFERENCES people(id),
  physical_address TEXT, postal_address TEXT, updated_at TEXT
);

CREATE TABLE IF NOT EXISTS emergency_contact (
  person_id INTEGER PRIMARY KEY REFERENCES people(id),
  name TEXT, relationship TEXT, phone TEXT, email TEXT, address TEXT,
  updated_at TEXT
);

CREATE TABLE IF NOT EXISTS leave_balances (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  person_id INTEGER REFERENCES people(id),
  leave_type TEXT, balance_days REAL, as_of TEXT
);

CREATE TABLE IF NOT EXISTS leave_history (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  person_id INTEGER REFERENCES people(id),
  leave_type TEXT, start_date TEXT, end_date TEXT, days REAL,
  approved_by TEXT, notes TEXT
);

CREATE TABLE IF NOT EXISTS documents (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  person_id INTEGER REFERENCES people(id),
  doc_type TEXT, title TEXT, file_path TEXT,
  created_at TEXT
);

CREATE TABLE IF NOT EXISTS reviews (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  person_id INTEGER REFERENCES people(id),
  review_date TEXT, reviewed_by TEXT, summary TEXT, next_review_date TEXT
);
";
                cmd.ExecuteNonQuery();
                SetMeta("schema_version", CURRENT_SCHEMA_VERSION.ToString());
                // Seeded only when the key is absent, so a value changed later survives reopening,
                // whereas schema_version is rewritten on every open.
                if (GetMeta("global_working_hours_per_year") == null)
                {
                    SetMeta("global_working_hours_per_year", "1800");
                }
            }
        }

        public string? GetMeta(string key)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT value FROM _meta WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            // Returns null when no row matches the key.
            return cmd.ExecuteScalar() as string;
        }

        public void SetMeta(string key, string value)
        {
            using var cmd = _connection.CreateCommand();
            // Upsert: inserts the key or replaces its value, so repeated calls keep one row per
            // key.
            cmd.CommandText = @"INSERT INTO _meta (key, value) VALUES ($k, $v)
                            ON CONFLICT(key) DO UPDATE SET value = excluded.value";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }

        public int GlobalWorkingHoursPerYear
        {
            get
            {
                var s = GetMeta("global_working_hours_per_year");
                // Falls back to 1800 when the key is missing or does not parse as an integer. For
                // example, "1700" yields 1700, while "1750.5" fails int.TryParse and yields 1800.
                return int.TryParse(s, out var n) ? n : 1800;
            }
        }

        /// <summary>
        /// Closes the single connection; because pooling is off, this releases the database file.
        /// </summary>
        public void Dispose() => _connection.Dispose();
    }
}

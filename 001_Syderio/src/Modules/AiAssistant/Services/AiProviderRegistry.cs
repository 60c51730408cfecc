using System;
using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// The list of providers Flo can talk to, the persisted app-wide <b>default</b>, and the per-project
    /// <b>override</b> (if any). Resolution order: project override → app default → built-in fallback.
    ///
    /// Built-in fallback <i>resolves to Claude</i>: a fresh install (no <c>Flo.Provider.Default</c>
    /// row) has no app-wide default, so <see cref="Default"/> falls back to Claude.
    ///
    /// Storage is the existing key/value <c>Settings</c> table in the central Syderio DB, with the
    /// keys hard-coded here so we don't depend on the shared <c>SettingsKeys</c> constants.
    /// </summary>
    public static class AiProviderRegistry
    {
        /// <summary>
        /// The order here is the order the two providers are listed in.
        /// </summary>
        public static IReadOnlyList<AiProvider> All { get; } = new[] { AiProvider.Claude, AiProvider.Gpt };

        /// <summary>Settings key for the app-wide default provider name.</summary>
        public const string DefaultSettingKey = "Flo.Provider.Default";

        /// <summary>Settings-key prefix for a per-project override (suffixed with the project id).</summary>
        public const string ProjectKeyPrefix = "Flo.Provider.Project::";

        /// <summary>Built-in fallback when nothing is persisted. This is the Claude account.</summary>
        private const string CodeFallback = "claude";

        /// <summary>Look up a provider by its persisted short name. Unknown/null names fall back to the
        /// Claude default.</summary>
        public static AiProvider ByName(string? name) =>
            string.Equals(name, "gpt", StringComparison.OrdinalIgnoreCase) ? AiProvider.Gpt : AiProvider.Claude;

        /// <summary>
        /// Which provider owns this model id? A Claude family name owns it (sonnet/haiku/opus, or the
        /// bare "claude"); everything else is GPT. Null and "auto" also land on GPT, so the call
        /// site passes the existing default-model constant and gets the provider that model belongs
        /// to without any string-matching at the call site.
        /// </summary>
        public static AiProvider ForModel(string? model)
        {
            // Null maps to GPT, unlike ByName, where null maps to Claude.
            if (model is null) return AiProvider.Gpt;
            // Matching "claude", "haiku", "sonnet" or "opus" anywhere in the id, ignoring case,
            // picks Claude.
            return model.IndexOf(CodeFallback, StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("haiku", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("sonnet", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("opus", StringComparison.OrdinalIgnoreCase) >= 0
                ? AiProvider.Claude : AiProvider.Gpt;
        }

        /// <summary>Current app-wide default (persisted, else the code fallback).</summary>
        public static AiProvider Default() => ByName(GetSetting(DefaultSettingKey) ?? CodeFallback);

        /// <summary>
        /// Effective provider for a project: its own override if set, else the app-wide default.
        /// Pass <c>null</c>/empty <paramref name="projectName"/> to get the default directly.
        /// </summary>
        public static AiProvider Resolve(string? projectName)
        {
            if (!string.IsNullOrWhiteSpace(projectName))
            {
                // The project name is trimmed, so " Alpha " and "Alpha" share one override. A
                // blank stored value falls back to the default.
                var over = GetSetting(ProjectKeyPrefix + projectName.Trim());
                if (!string.IsNullOrWhiteSpace(over)) return ByName(over);
            }
            return Default();
        }

        /// <summary>Persisted app-wide default name (short name), or the code fallback. For the settings UI.</summary>
        public static string DefaultName() => (GetSetting(DefaultSettingKey) ?? CodeFallback).ToLowerInvariant();

        /// <summary>
        /// Only "gpt" or "claude" is ever written, because anything else normalises to "claude".
        /// </summary>
        public static void SetDefault(string providerName) => SetSetting(DefaultSettingKey, Norm(providerName));

        /// <summary>
        /// One-time bootstrap: as of the Responses-API fix, GPT is restored as the default. A Claude
        /// picked by the earlier one-time Claude-default bootstrap is moved back; a deliberate pick
        /// after that is untouched.
        /// </summary>
        public static void SetGptDefaultOnFixedBuildOnce()
        {
            try
            {
                // The flag is written after the default, so if writing the flag fails, the
                // bootstrap overwrites the default again on the next run.
                if (GetSetting("Flo.Provider.GptDefaultV2Fixed") == "1") return;
                SetSetting(DefaultSettingKey, "gpt");
                SetSetting("Flo.Provider.GptDefaultV2Fixed", "1");
                Helpers.Logger.Info("AiProviderRegistry: GPT default set on the Responses-API-fixed build.");
            }
            catch (Exception ex) { Helpers.Logger.Warn("AiProviderRegistry.SetGptDefaultOnFixedBuildOnce: " + ex.Message); }
        }

        /// <summary>
        /// One-time bootstrap: Flo moves from GPT to <b>Claude as the default</b>. A user who
        /// deliberately picked a provider afterwards is untouched (the flag records the move already
        /// happened).
        /// </summary>
        public static void SetClaudeDefaultOnce()
        {
            try
            {
                if (GetSetting("Flo.Provider.ClaudeDefaultV1") == "1") return;
                SetSetting(DefaultSettingKey, CodeFallback);
                SetSetting("Flo.Provider.ClaudeDefaultV1", "1");
                Helpers.Logger.Info("AiProviderRegistry: Claude default set (Flo moved from GPT to Claude).");
            }
            catch (Exception ex) { Helpers.Logger.Warn("AiProviderRegistry.SetClaudeDefaultOnce: " + ex.Message); }
        }

        /// <summary>
        /// The original one-time bootstrap that made GPT the default; it runs only once per machine,
        /// guarded by its own flag.
        /// </summary>
        public static void SetGptDefaultOnce()
        {
            try
            {
                if (GetSetting("Flo.Provider.GptDefaultV1") == "1") return;
                SetSetting(DefaultSettingKey, "gpt");
                SetSetting("Flo.Provider.GptDefaultV1", "1");
            }
            catch (Exception ex) { Helpers.Logger.Warn("AiProviderRegistry.SetGptDefaultOnce: " + ex.Message); }
        }

        /// <summary>Raw persisted per-project override string for a project, or null when inheriting.</summary>
        public static string? ProjectOverride(string projectName) => GetSetting(ProjectKeyPrefix + projectName.Trim());

        /// <summary>
        /// Persist a project override. Pass null/empty to clear it (the project then inherits the
        /// app-wide default again).
        /// </summary>
        public static void SetProjectOverride(string projectName, string? providerName)
        {
            var key = ProjectKeyPrefix + projectName.Trim();
            // A blank provider deletes the row instead of storing an empty value, so the project
            // inherits the default again.
            if (string.IsNullOrWhiteSpace(providerName)) { DeleteSetting(key); return; }
            SetSetting(key, Norm(providerName));
        }

        private static string Norm(string? n) =>
            string.Equals(n, "gpt", StringComparison.OrdinalIgnoreCase) ? "gpt" : CodeFallback;

        /// <summary>
        /// Every project-specific provider override currently in the Settings table. Items are
        /// (project id, provider name). Keys are built exactly as
        /// <see cref="ProjectKeyPrefix"/> + projectName, the same as <see cref="ProjectOverride"/>,
        /// so reading by prefix returns precisely what the chat loop acts on.
        /// </summary>
        public static IReadOnlyList<(string Project, string Provider)> ListProjectOverrides()
        {
            var result = new List<(string, string)>();
            try
            {
                // A missing database file returns an empty list and does not create the file.
                if (!System.IO.File.Exists(DbPath)) return result;
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // In LIKE, "_" matches any single character, so keys that differ from the prefix
                // only in those positions would also match. Substring below assumes each key
                // starts with the exact prefix.
                cmd.CommandText = "SELECT Key, Value FROM Settings WHERE Key LIKE $p ORDER BY Key";
                cmd.Parameters.AddWithValue("$p", ProjectKeyPrefix + "%");
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var key = r.GetString(0);
                    var project = key.Substring(ProjectKeyPrefix.Length);
                    // NULL values come back as "". The provider name is the raw stored text, not
                    // normalised.
                    var value = r.IsDBNull(1) ? "" : r.GetString(1);
                    result.Add((project, value));
                }
            }
            catch (Exception ex) { Helpers.Logger.Warn("AiProviderRegistry.ListProjectOverrides: " + ex.Message); }
            return result;
        }

        // --- Settings table (key/value) plumbing ---
        private static string DbPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "syderio.db");

        /// <summary>
        /// Failures are logged and read as null ("not set"), so callers fall back to defaults and
        /// never see an exception.
        /// </summary>
        private static string? GetSetting(string key)
        {
            try
            {
                if (!System.IO.File.Exists(DbPath)) return null;
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Value FROM Settings WHERE Key = $k";
                cmd.Parameters.AddWithValue("$k", key);
                // A missing row, or a non-text value, gives null.
                return cmd.ExecuteScalar() as string;
            }
            catch (Exception ex) { Helpers.Logger.Warn("AiProviderRegistry.GetSetting: " + ex.Message); return null; }
        }

        /// <summary>
        /// An upsert on Key, which needs Key to be unique in Settings. Errors are only logged, so a
        /// failed write is invisible to the caller.
        /// </summary>
        private static void SetSetting(string key, string value)
        {
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO Settings (Key, Value) VALUES ($k,$v)\n                                ON CONFLICT(Key) DO UPDATE SET Value = $v";
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$v", value);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Helpers.Logger.Warn("AiProviderRegistry.SetSetting: " + ex.Message); }
        }

        private static void DeleteSetting(string key)
        {
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM Settings WHERE Key = $k";
                cmd.Parameters.AddWithValue("$k", key);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Helpers.Logger.Warn("AiProviderRegistry.DeleteSetting: " + ex.Message); }
        }
    }
}

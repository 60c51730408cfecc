// Syderio.Services/CompanyDriveBootstrap.cs
// This PC's drive letter bootstrap.
//
// Two places can know the company's drive letter: the cloud
// (flosync_company.drive_letter, the company's own answer) and this PC's drive
// file. They can differ. The file on this machine wins immediately. If the
// cloud letter differs, the drive that exists is kept (the letter is never
// moved), the difference is logged, and nothing asks the owner about it.
// Adding the cloud never breaks an existing computer - at worst it changes
// nothing. Every failure below is swallowed for exactly that reason.
using System.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Services
{
    /// <summary>
    /// Every entry point funnels through Choose, so whichever source sets a letter first in a
    /// launch wins. Later cloud answers only log against it and never move it.
    /// </summary>
    internal static class CompanyDriveBootstrap
    {
        /// <summary>Settings key prefix: CompanyDrive.Letter.&lt;tenant-N&gt;.</summary>
        public const string LetterSettingPrefix = "CompanyDrive.Letter.";

        // 1 once a letter has been chosen this launch.
        private static int _chosen;

        /// <summary>True once a letter is in effect this launch (from any source).</summary>
        public static bool LetterChosen => Volatile.Read(ref _chosen) == 1;

        /// <summary>The settings key a company letter is remembered under.</summary>
        public static string SettingKey(Guid tenant)
        {
            return LetterSettingPrefix + tenant.ToString("N");
        }

        /// <summary>
        /// Applies this PC's own answer - the letter the drive was built with.
        /// Returns the letter taken, null when there is none.
        /// </summary>
        public static char? ApplyFromMachineFile(
            Func<FloDriveMachineState>? load = null)
        {
            // The load hook lets tests supply a state. Any failure, including a loader throw,
            // reads as "no answer" so the cloud and owner steps still run.
            try
            {
                FloDriveMachineState state =
                    (load ?? (() => FloDriveMachineState.Load()))();
                if (state == null) return null;
                // The letter is returned only if CompanyDrive.Set accepted it. A rejected letter
                // yields null exactly as if there were no file.
                return Choose(state.Letter, "this PC's drive file")
                    ? state.Letter
                    : (char?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies the company's own answer read from the cloud. Never moves an
        /// existing drive: if a letter is already chosen, this only logs the
        /// difference.
        /// </summary>
        public static bool ApplyAnswer(
            SyderioDatabase? db, Guid tenant, CompanyEngineAnswer answer)
        {
            try
            {
                // A Resilio company or an answer with no letter gives nothing to apply, so the
                // caller falls through to the next source.
                if (!answer.IsFloSync
                    || !(answer.Letter is char letter)) return false;

                // This runs after the machine file has already won. Comparing and warning keeps
                // the existing drive in place rather than relocating it.
                if (LetterChosen)
                {
                    if (CompanyDrive.Current.Letter != letter)
                        Logger.Warn($"[CompanyDrive] the company's letter is {letter} but this PC's Flo drive is {CompanyDrive.Current.Root}. The drive that exists is kept.");
                    return false;
                }

                // The setting is written only after Set succeeds, so the remembered letter is
                // never one this launch failed to switch to.
                bool applied = Choose(letter, "the company's cloud answer");
                if (applied)
                {
                    try { db?.SetSetting(SettingKey(tenant), letter.ToString()); }
                    catch { /* remembering is a cache */ }
                }
                return applied;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the owner's choice made in the ask window. Returns false when
        /// the letter cannot be switched to live - then the caller keeps the
        /// letter it has had.
        /// </summary>
        public static bool ApplyOwnerChoice(SyderioDatabase? db, Guid tenant, char letter)
        {
            if (!Choose(letter, "the owner's choice")) return false;
            try { db?.SetSetting(SettingKey(tenant), letter.ToString()); }
            catch { /* remembering is a cache */ }
            return true;
        }

        /// <summary>
        /// The flag is raised only after Set succeeds, so a refused letter leaves LetterChosen
        /// false and later sources still get a turn.
        /// </summary>
        private static bool Choose(char letter, string source)
        {
            if (!CompanyDrive.Set(letter)) return false;
            Volatile.Write(ref _chosen, 1);
            Logger.Info($"[CompanyDrive] the company drive is {CompanyDrive.Current.Root} (from {source}).");
            return true;
        }

        /// <summary>
        /// Drive letters this computer already has, for the ask window's
        /// offered-letter list (D .. Z minus these). Never throws; on any
        /// failure returns what it has (possibly nothing), and the caller
        /// treats that as D-Z available.
        /// </summary>
        public static IReadOnlyList<char> LettersInUse(
            Func<IEnumerable<string>>? driveNames = null)
        {
            var letters = new List<char>();
            try
            {
                Func<IEnumerable<string>> names = driveNames
                    ?? (() => System.IO.DriveInfo.GetDrives().Select(d => d.Name));
                // Names that are empty or start with a non-letter are skipped. Lower-case input is
                // folded, so "d:\" and "D:\" both count as 'D'.
                foreach (string name in names())
                {
                    // "C:\" -> 'C'
                    if (!string.IsNullOrEmpty(name) && char.IsLetter(name[0]))
                        letters.Add(char.ToUpperInvariant(name[0]));
                }
            }
            catch
            {
                // no enumeration this launch: offer D-Z, the honest fallback
            }
            // A throw part way through keeps the letters gathered so far, so the list may be
            // partial, not only full or empty.
            return letters;
        }

        /// <summary>Test reset. Never called by the app.</summary>
        internal static void ResetForTests()
        {
            // The flag and CompanyDrive are reset together so a test starts with no letter in
            // effect from either.
            Volatile.Write(ref _chosen, 0);
            CompanyDrive.Reset();
        }
    }
}

using System;
using Microsoft.Win32;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The "Share external with FloDrive" right-click verb for files and
    /// folders, written under HKCU for the current account and limited to one
    /// drive letter through AppliesTo.
    /// </summary>
    public static class ShareExplorerEntry
    {
        /// <summary>The registration key name, under HKCU/.../shell.</summary>
        public const string VerbName = "FloDriveShareExternal";

        /// <summary>What Explorer shows.</summary>
        public const string Title = "Share external with FloDrive";

        /// <summary>Where the verb for files goes.</summary>
        public const string FilesParent = "Software\\Classes\\*\\shell";

        /// <summary>Where the verb for folders goes.</summary>
        public const string FoldersParent = "Software\\Classes\\Directory\\shell";

        /// <summary>Both places the verb is written to.</summary>
        public static readonly string[] Parents = new[] { FilesParent, FoldersParent };

        /// <summary>SHChangeNotify event for a changed file association.</summary>
        const int ShcneAssocChanged = 0x08000000;

        /// <summary>SHChangeNotify flags: the item is an ITEMIDLIST.</summary>
        const uint ShcnfIdList = 0;

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Explorer's AppliesTo condition: the item's path starts with the
        /// drive's root.
        /// </summary>
        public static string AppliesTo(char driveLetter)
        {
            // Uppercased so d and D give the same condition; for 'e' this yields
            // System.ItemPathDisplay:~<"E:\".
            return "System.ItemPathDisplay:~<\"" + char.ToUpperInvariant(driveLetter) + ":\\\"";
        }

        /// <summary>
        /// The command Explorer runs: the exe, --share-external and the item's
        /// path, both quoted.
        /// </summary>
        public static string Command(string exePath)
        {
            // Both parts are quoted so paths with spaces reach the exe as single arguments.
            return $"\"{exePath}\" --share-external \"%1\"";
        }

        /// <summary>Icon entry "&lt;exe&gt;,0" with no quotes.</summary>
        public static string Icon(string exePath) => exePath + ",0";

        /// <summary>
        /// Creates or updates the verb under each of <see cref="Parents"/>
        /// through the given root key. Only values that differ are written, and
        /// other keys under the same parents are left alone.
        ///
        /// Returns true when something was actually written.
        /// </summary>
        public static bool Write(RegistryKey root, string exePath, char driveLetter, string verbName = VerbName,
                                 string? command = null)
        {
            bool changed = false;
            foreach (var parent in Parents)
            {
                try
                {
                    // CreateSubKey opens the key if it exists, so a second Write only updates
                    // values.
                    using var verb = root.CreateSubKey(parent + "\\" + verbName);
                    changed |= Set(verb, "MUIVerb", Title);
                    changed |= Set(verb, "Icon", Icon(exePath));
                    changed |= Set(verb, "AppliesTo", AppliesTo(driveLetter));
                    // Single: Explorer only offers the verb when one item is selected.
                    changed |= Set(verb, "MultiSelectModel", "Single");
                    using var cmd = verb.CreateSubKey("command");
                    // The empty name is the key's default value, which Explorer runs.
                    changed |= Set(cmd, "", command ?? Command(exePath));
                }
                catch { }
            }
            return changed;
        }

        /// <summary>
        /// Deletes the verb from both parents. No-op when nothing is registered
        /// here. Returns true when the verb was actually there to remove, so the
        /// caller can tell "was registered and is now gone" from "never was".
        /// </summary>
        public static bool Remove(RegistryKey root, string verbName = VerbName)
        {
            bool existed = false;
            foreach (var parent in Parents)
            {
                try
                {
                    // Checked before deleting so the result can tell "removed" from "was never
                    // there".
                    using (var sub = root.OpenSubKey(parent + "\\" + verbName)) existed |= sub != null;
                    // No exception when the key is gone, so Remove can run any number of times.
                    root.DeleteSubKeyTree(parent + "\\" + verbName, throwOnMissingSubKey: false);
                }
                catch { }
            }
            return existed;
        }

        /// <summary>
        /// True when both parents already hold the verb with this drive
        /// letter's AppliesTo and this exe path's command (the command compared
        /// without regard to case).
        /// </summary>
        public static bool IsWritten(RegistryKey root, string exePath, char driveLetter, string verbName = VerbName)
        {
            foreach (var parent in Parents)
            {
                try
                {
                    using var verb = root.OpenSubKey(parent + "\\" + verbName);
                    using var cmd = verb?.OpenSubKey("command");
                    if (verb == null || cmd == null) return false;
                    // Case matters for AppliesTo, since AppliesTo always writes the letter
                    // upper-case.
                    if (!string.Equals(verb.GetValue("AppliesTo") as string, AppliesTo(driveLetter), StringComparison.Ordinal)) return false;
                    if (!string.Equals(cmd.GetValue("") as string, Command(exePath), StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                catch { return false; }
            }
            return true;
        }

        /// <summary>
        /// Writes the HKCU Explorer entry when <paramref name="wanted"/> and an
        /// exe path is given, removes it otherwise, and notifies the shell when
        /// something changed. Returns whether something changed.
        /// </summary>
        public static bool Apply(bool wanted, string exePath, char driveLetter)
        {
            try
            {
                bool changed = wanted && !string.IsNullOrWhiteSpace(exePath)
                    ? Write(Registry.CurrentUser, exePath, driveLetter)
                    : Remove(Registry.CurrentUser);
                // Explorer is told only after a real change, so an unchanged Apply causes no shell
                // refresh.
                if (changed) NotifyShell();
                return changed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets one string value only when it differs, compared with the raw,
        /// unexpanded string actually stored, so an expanded read-back never
        /// makes the comparison lie.
        /// </summary>
        static bool Set(RegistryKey k, string name, string value)
        {
            var current = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // A value with the same text but another kind, such as an expandable string, is
            // rewritten as a plain string.
            if (current != null && string.Equals(current, value, StringComparison.Ordinal)
                && k.GetValueKind(name) == RegistryValueKind.String)
                return false;
            k.SetValue(name, value, RegistryValueKind.String);
            return true;
        }

        static void NotifyShell()
        {
            try { SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero); } catch { }
        }
    }
}

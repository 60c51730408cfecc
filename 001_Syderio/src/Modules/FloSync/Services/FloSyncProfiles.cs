using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Who uses this PC, and where each person keeps their own FloSync folder.
///
/// FloSync stores its folder in the signed-in person's profile. With more
/// than one person on the PC, a card can be pending in somebody else's
/// profile. ('Its state folder' in this file always means the FloSync folder
/// itself; "profile" is the Windows account / user directory, a separate
/// thing.)
///
/// Windows is asked which profiles exist
/// (HKLM\...\ProfileList), rather than reading C:\Users - that folder's name
/// is just the account's name and does not have to match the profile path.
/// </summary>
public static class FloSyncProfiles
{
    /// <summary>
    /// The user name is the last part of the profile path, not an account lookup; Sid is compared
    /// case-insensitively by callers.
    /// </summary>
    public sealed record Profile(string Sid, string Path, string UserName);

    /// <summary>
    /// Every profile on the PC, with the built-in service accounts (SYSTEM
    /// and friends) and profiles Windows set aside removed. Empty when the
    /// registry cannot be read.
    /// </summary>
    public static List<Profile> All()
    {
        var list = new List<Profile>();
        try
        {
            using var listKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (listKey is null) return list;

            foreach (var sid in listKey.GetSubKeyNames())
            {
                // These three are the built-in local system, local service and network service
                // accounts; they never hold a person's state.
                if (sid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20") continue; // SYSTEM, services
                // A SID with a .bak suffix is a second entry for the same account, so listing it
                // would count one person twice.
                if (sid.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) continue; // a copy Windows set aside

                try
                {
                    using var k = listKey.OpenSubKey(sid);
                    var raw = k?.GetValue("ProfileImagePath") as string;
                    // A blank path gives no folder to look in, so the entry is dropped rather than
                    // listed with an empty Path.
                    if (raw is null || raw.Trim().Length == 0) continue;

                    // Variables such as %SystemDrive% in the stored path are expanded, and a
                    // trailing backslash is cut so GetFileName returns the last folder rather than
                    // an empty string.
                    var path = Environment.ExpandEnvironmentVariables(raw.Trim()).TrimEnd('\\');
                    // The last part of the path is the account's name even when
                    // the account is a domain one.
                    list.Add(new Profile(sid, path, System.IO.Path.GetFileName(path)));
                }
                catch
                {
                    // one unreadable entry must not hide the others
                }
            }
        }
        catch
        {
            // no registry access: nothing is listed
        }

        return list;
    }

    /// <summary>
    /// Where that profile keeps its own FloSync folder.
    /// </summary>
    public static string StateFolderOf(Profile p)
        => System.IO.Path.Combine(p.Path, "AppData", "Local", "Syderio", "FloSync");

    /// <summary>
    /// Whether somebody OTHER than us may keep FloSync state of their own - a
    /// different account, in another profile on this PC.
    ///
    /// Only a profile that holds FloSync's home configuration counts; a
    /// profile that cannot be read is taken to hold state.
    /// </summary>
    /// <param name="mySid">
    /// The signed-in account's SID, to be passed over: our own profile must
    /// not count as somebody else.
    /// </param>
    public static bool OthersMayHaveState(string mySid)
    {
        foreach (var p in All())
        {
            // A null mySid skips nobody, so our own profile is then checked like any other.
            if (mySid is not null &&
                string.Equals(p.Sid, mySid, StringComparison.OrdinalIgnoreCase)) continue;

            try
            {
                var local = System.IO.Path.Combine(p.Path, "AppData", "Local");
                // A profile whose folder is gone holds nothing; only a folder that exists but
                // cannot be read counts as holding state.
                if (!System.IO.Directory.Exists(p.Path)) continue;

                // Reading the profile is the test. Without an AppData\Local
                // folder there is no state in it; a profile we may not read
                // may hold somebody's state, so it is taken as such.
                try
                {
                    // Taking one entry is enough to prove the folder can be read without listing
                    // all of it.
                    System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Take(
                            System.IO.Directory.EnumerateFileSystemEntries(local), 1));
                }
                catch (System.IO.DirectoryNotFoundException)
                {
                    // No AppData\Local means FloSync never ran for that account.
                    continue;
                }
                catch
                {
                    // Access denied or any other read failure is treated as state present, so
                    // callers err towards keeping data.
                    return true;
                }

                // The home configuration in its FloSync folder is what ties
                // the profile to FloSync.
                if (System.IO.File.Exists(FloSyncMachineState.HomeConfig(StateFolderOf(p))))
                    return true;
            }
            catch
            {
                return true; // cannot read the profile: assume the worst
            }
        }
        // Reached only when every other profile was readable and none held a home configuration;
        // an empty profile list also gives false.
        return false;
    }
}

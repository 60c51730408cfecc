using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

public sealed class FloSyncComputerMoveOptions
{
    /// <summary>The machine folder FloSync's data moves into.</summary>
    public required string MachineRoot { get; init; }
    /// <summary>Every Windows profile as (user, profile folder, sid): the system's list, or in tests a stand-in.</summary>
    public required Func<IReadOnlyList<(string Name, string Root, string Sid)>> Profiles { get; init; }
    /// <summary>The folder with the device cards and link files, null or empty when there is none.</summary>
    public string? RegistryFolder { get; init; }
    /// <summary>This computer's card name.</summary>
    public string Machine { get; init; } = Environment.MachineName;
    /// <summary>The sid of the user running this: only that user's protected sign in rows can be rewrapped for the computer.</summary>
    public string? MySid { get; init; }
    /// <summary>Says why the move must wait right now, null when it may run.</summary>
    public Func<string?> Busy { get; init; } = () => null;
    public Action<string> Log { get; init; } = _ => { };
    public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;
    /// <summary>The rights the computer's folder gets: a test stand-in records it instead of really granting.</summary>
    public Func<string, List<string>> ApplyAcl { get; init; } = FloSyncMachineAcl.ApplyTree;
    /// <summary>Called right before each item is moved. A throw cancels the move and puts back what was already moved.</summary>
    public Action<string>? BeforeMove { get; init; }
}

/// <summary>The machine FloSync's own move: from the Windows profile the machine chose, into the machine folder.</summary>
public static class FloSyncComputerMove
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    public static FloSyncMoveOutcome Run(FloSyncComputerMoveOptions o)
    {
        var root = o.MachineRoot.TrimEnd('\\');
        try
        {
            // The marker means the move has finished; the pending file means a move is under way
            // and records which profile it came from.
            var marker = FloSyncMachineState.MarkerFile(root);
            var pending = FloSyncMachineState.PendingFile(root);

            // The machine already knows who it is. A move that was interrupted is finished from where it stopped.
            if (File.Exists(marker))
            {
                o.Log("FloSync already belongs to this computer (marker there), nothing to do.");
                return FloSyncMoveOutcome.AlreadyDone;
            }
            // A home already in the machine folder without a marker means the move got past the
            // renames. The pending marker lets it finish, and with no pending marker nothing is
            // moved again.
            if (FloSyncMachineState.HasEngineHome(root))
            {
                var resuming = FloSyncComputerMarker.Read(pending);
                if (resuming is null)
                {
                    o.Log("FloSync's home is already in the machine folder, nothing to do.");
                    return FloSyncMoveOutcome.AlreadyDone;
                }
                o.Log("A move that stopped after the home moved is finished now.");
                // movedSid is null, so a resumed move never rewraps the sign-ins; only a move
                // finished in one run does.
                Finish(o, root, resuming, pending, marker, movedSid: null);
                return FloSyncMoveOutcome.Finished;
            }

            // Which Windows profiles of this computer have a FloSync.
            var candidates = new List<FloSyncStateCandidate>();
            foreach (var p in o.Profiles())
            {
                // A profile that throws is only logged and left out, so one unreadable profile
                // cannot stop the choice among the others.
                try
                {
                    var config = FloSyncMachineState.HomeConfig(p.Root);
                    if (!File.Exists(config))
                    {
                        // A profile without a config has no FloSync.
                        continue;
                    }
                    var id = SyncthingDeviceId.FromHome(Path.Combine(p.Root, "home"));
                    var time = File.GetLastWriteTimeUtc(config);
                    candidates.Add(new FloSyncStateCandidate(p.Name, p.Root.TrimEnd('\\'), id, time, p.Sid));
                    o.Log("Windows profile " + p.Name + " has FloSync, device " + (id ?? "(id not readable)") +
                          ", config " + time.ToString("yyyy-MM-dd HH:mm") + " UTC.");
                }
                catch (Exception ex)
                {
                    o.Log("Windows profile " + p.Name + " could not be looked at: " + ex.Message);
                }
            }

            // Nobody has FloSync: the machine folder is still made and marked, fresh. The first user who starts Syderio names
            // the card, because there is no older FloSync to believe.
            if (candidates.Count == 0)
            {
                var forThisComputer = !Directory.Exists(root);
                Directory.CreateDirectory(root);
                foreach (var issue in o.ApplyAcl(root))
                {
                    o.Log("access rights: " + issue);
                }
                // The empty device, user and role fields together with "fresh" mark a machine
                // folder that no profile's data came from.
                new FloSyncComputerMarker("", "", "", o.Now(), "fresh").Write(marker);
                o.Log("No Windows profile has FloSync: the machine folder is " + (forThisComputer ? "made" : "ready") +
                      " and marked fresh. The first person who starts Syderio names its card.");
                return FloSyncMoveOutcome.Fresh;
            }

            // A registry folder that is missing or unreadable gives null cards, so with two or
            // more profiles the chooser refuses.
            var (entries, links) = ReadRegistry(o.RegistryFolder);
            var choice = FloSyncComputerChooser.Choose(candidates, entries, links, o.Machine);
            o.Log(choice.Reason + ".");
            if (choice.Chosen is not { } chosen)
            {
                return FloSyncMoveOutcome.NotChosen;
            }

            // The moment of truth: nothing is running FloSync now? Waited out, the next update tries again.
            if (o.Busy() is { } busy)
            {
                o.Log("Not moved now: " + busy + ". The next update tries again.");
                return FloSyncMoveOutcome.Busy;
            }

            // The user name of this computer's newest card for the chosen device, else the profile's user.
            var role = entries?
                .Where(c => string.Equals(c.DeviceId, chosen.DeviceId, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(c.Machine.Trim(), o.Machine.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => c.UpdatedUtc)
                .Select(c => c.UserName)
                .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u))
                ?? chosen.ProfileUser;

            var marked = new FloSyncComputerMarker(chosen.DeviceId ?? "", chosen.ProfileUser, role.Trim(), o.Now(), "moved",
                chosen.StateFolder);
            Directory.CreateDirectory(root);
            // The pending marker is written before the first rename, so an interrupted move can be
            // finished from it once home has arrived.
            marked.Write(pending);

            if (!MoveChildren(o, chosen.StateFolder, root))
            {
                // All renames were put back, or logged as not put back, so the pending file goes
                // too; the next run then chooses again.
                try { File.Delete(pending); } catch { }
                return FloSyncMoveOutcome.Failed;
            }
            Finish(o, root, marked, pending, marker, chosen.Sid);
            o.Log("FloSync of Windows profile " + chosen.ProfileUser + " (device " + chosen.DeviceId + ", card " +
                  o.Machine + "__" + role + ") now belongs to this computer. Every Windows profile of this computer uses it from the next start of Syderio.");
            return FloSyncMoveOutcome.Moved;
        }
        catch (Exception ex)
        {
            o.Log("The move stopped: " + ex.Message);
            return FloSyncMoveOutcome.Failed;
        }
    }

    /// <summary>The card and link files of the registry folder: null for both when the folder cannot be read.</summary>
    public static (List<FloSyncDeviceEntry>? Cards, List<FloSyncLinkFile>? Links) ReadRegistry(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return (null, null);
        }
        try
        {
            if (!Directory.Exists(folder))
            {
                return (null, null);
            }
            var cards = new List<FloSyncDeviceEntry>();
            var links = new List<FloSyncLinkFile>();
            foreach (var f in Directory.EnumerateFiles(folder))
            {
                try
                {
                    if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        if (FloSyncRegistry.Parse(File.ReadAllText(f)) is { } c)
                        {
                            cards.Add(c);
                        }
                    }
                    else if (f.EndsWith(".links", StringComparison.OrdinalIgnoreCase))
                    {
                        if (FloSyncLinks.Parse(File.ReadAllText(f)) is { } l)
                        {
                            links.Add(l);
                        }
                    }
                }
                catch
                {
                }
            }
            return (cards, links);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Every item of the profile's folder but the per person ones moves into the machine folder, home last: a file or folder
    /// already there is set aside first (kept, dated, reported). A failure puts back what was moved, newest first.
    /// </summary>
    private static bool MoveChildren(FloSyncComputerMoveOptions o, string source, string root)
    {
        var moved = new List<(string From, string To)>();
        var tag = o.Now().ToString("yyyy-MM-dd HHmmss");
        var stash = Path.Combine(root, "Before move " + tag);
        try
        {
            // Home moves last, because its presence in the machine folder is what marks the move
            // as done.
            var names = Directory.EnumerateFileSystemEntries(source)
                .Select(p => Path.GetFileName(p))
                .Where(n => !FloSyncMachineState.PerPersonItems.Contains(n, StringComparer.OrdinalIgnoreCase))
                .OrderBy(n => string.Equals(n, "home", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var name in names)
            {
                var from = Path.Combine(source, name);
                var to = Path.Combine(root, name);
                o.BeforeMove?.Invoke(name);
                // Whatever already has the name is renamed into a dated "Before move" folder
                // rather than overwritten; the stash is made only when it is needed.
                if (File.Exists(to) || Directory.Exists(to))
                {
                    Directory.CreateDirectory(stash);
                    var aside = Path.Combine(stash, name);
                    Rename(to, aside);
                    o.Log(name + " was already in the machine folder: set aside in " + stash + ".");
                }
                Rename(from, to);
                moved.Add((From: from, To: to));
            }
            return true;
        }
        catch (Exception ex)
        {
            o.Log("Moving FloSync failed (" + ex.Message + "), what was moved is put back.");
            // Rollback goes newest first. A failed put-back is logged and the rest go on, but the
            // set-aside stash items are not put back.
            for (var i = moved.Count - 1; i >= 0; i--)
            {
                try { Rename(moved[i].To, moved[i].From); }
                catch (Exception roll) { o.Log("Could not put back " + moved[i].To + ": " + roll.Message + ". The next update goes on from here."); }
            }
            return false;
        }
    }

    private static void Rename(string from, string to)
    {
        if (Directory.Exists(from))
        {
            Directory.Move(from, to);
        }
        else
        {
            File.Move(from, to);
        }
    }

    private static void Finish(FloSyncComputerMoveOptions o, string root, FloSyncComputerMarker marker, string pendingFile,
        string markerFile, string? movedSid)
    {
        // The access rights go on before the marker is written, so a finished marker never points
        // at a folder without its rights.
        foreach (var issue in o.ApplyAcl(root))
        {
            o.Log("access rights: " + issue);
        }
        marker.Write(markerFile);
        // The marker is already written, so a pending file left behind here is ignored: the marker
        // check comes first.
        try { File.Delete(pendingFile); } catch { }

        // The moved protected sign in rows are wrapped for the chosen profile's user: only when that is the user running
        // this can they be rewrapped for the computer, so every profile reads them.
        if (movedSid is not null && o.MySid is not null
            && string.Equals(movedSid, o.MySid, StringComparison.OrdinalIgnoreCase))
        {
            var rewrapped = FloSyncDpapiRewrap.Run(root);
            if (rewrapped.Rewrapped + rewrapped.Failed > 0)
            {
                o.Log("protected sign-ins for the computer: " + rewrapped.Rewrapped + " done, " +
                      rewrapped.Failed + " not readable here.");
            }
        }
    }

    /// <summary>Asks the OS for a running process's image path, null when it cannot be asked.</summary>
    private static string? ImagePath(Process p)
    {
        IntPtr handle = IntPtr.Zero;
        try
        {
            handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, inherit: false, p.Id);
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            // On success, size holds the character count of the path without the terminating null,
            // so only that part of the buffer is read.
            return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                CloseHandle(handle);
            }
        }
    }

    /// <summary>Says why the move must wait: Syderio running, or FloSync's engine of this computer running.</summary>
    public static string? BusyOnThisComputer(string appFolder)
    {
        var reasons = new List<string>();
        var self = Environment.ProcessId;
        var engine = Path.Combine(appFolder, "FloSync", "syncthing.exe");
        try
        {
            foreach (var p in Process.GetProcessesByName("Syderio"))
            {
                using (p)
                {
                    // Id and SessionId are reads behind the Process object, so they sit inside the catch:
                    // a process that is gone when queried must not take the whole detection down with it.
                    try
                    {
                        // Its own process and session 0 (services) do not count as a running
                        // Syderio.
                        if (p.Id != self && p.SessionId != 0)
                        {
                            reasons.Add("Syderio runs (process " + p.Id + ", session " + p.SessionId + ")");
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
        try
        {
            foreach (var p in Process.GetProcessesByName("syncthing"))
            {
                using (p)
                {
                    var image = ImagePath(p);
                    // An engine whose path cannot be asked may be this computer's, so it counts too.
                    if (image is null || string.Equals(Path.GetFullPath(image), Path.GetFullPath(engine), StringComparison.OrdinalIgnoreCase))
                    {
                        reasons.Add("FloSync's engine runs (process " + p.Id + ")");
                    }
                }
            }
        }
        catch
        {
        }
        return reasons.Count == 0 ? null : string.Join(", ", reasons);
    }

    public static FloSyncComputerMoveOptions ForThisComputer(string appFolder, string? registryFolder, Action<string> log)
    {
        // Without a readable sid, MySid stays null and the rewrap step is never taken.
        string? mySid;
        try
        {
            using (var me = WindowsIdentity.GetCurrent())
            {
                mySid = me.User?.Value;
            }
        }
        catch
        {
            mySid = null;
        }
        return new FloSyncComputerMoveOptions
        {
            MachineRoot = FloSyncMachineState.DefaultMachineRoot,
            Profiles = () => FloSyncProfiles.All()
                .Select(p => (p.UserName, FloSyncProfiles.StateFolderOf(p), p.Sid))
                .ToList(),
            RegistryFolder = registryFolder,
            Busy = () => BusyOnThisComputer(appFolder),
            Log = log,
            MySid = mySid
        };
    }
}

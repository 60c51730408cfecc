/*
 * Gathers signs that a meeting is under way on Windows and combines them into one MeetingProbe.
 * Probe reads the per-user capability consent store in the registry for apps using the microphone
 * or webcam right now. It adds processes holding an active session on an active audio capture
 * endpoint through NAudio, and lists titled visible top-level windows with their owning process
 * names. Each source runs in its own try/catch, so a failing source is logged and adds nothing
 * while the others still report.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Syderio.Modules.AiAssistant.Services;

public static class MeetingDeviceUsage
{
    // Capability access manager: Windows stamps "LastUsedTimeStart" and
    // "LastUsedTimeStop" for every packaged (Store) app and every
    // non-packaged (classic Win32) exe that uses the microphone or camera.
    const string ConsentStore =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

    /// <summary>
    /// The meeting lane's ground truth: direct microphone users, active
    /// recording sessions, camera users, and the titles of every visible
    /// window. Never throws - a failed probe reads as "nothing confirmed".
    /// </summary>
    public static MeetingProbe Probe()
    {
        var users = new List<string>();
        bool mic = false, cam = false;

        try { mic = AnyInUse("microphone", users); }
        catch (Exception ex) { Helpers.Logger.Warn("[MeetingLane] microphone state: " + ex.Message); }

        try
        {
            // The session scan runs first and is ORed with the registry flag. The scan therefore
            // always runs, and a microphone the registry already reported stays true. If the scan
            // throws, mic keeps the registry result.
            mic = AddCaptureUsers(ActiveCaptureSessionUsers(), users) | mic;
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn("[MeetingLane] recording sessions: " + ex.Message);
        }

        try { cam = AnyInUse("webcam", users); }
        catch (Exception ex) { Helpers.Logger.Warn("[MeetingLane] camera state: " + ex.Message); }

        IReadOnlyList<MeetingWindowInfo> windows;
        try { windows = VisibleWindows(); }
        catch (Exception ex)
        {
            Helpers.Logger.Warn("[MeetingLane] window scan: " + ex.Message);
            windows = Array.Empty<MeetingWindowInfo>();
        }

        // Duplicates are removed ignoring case, so a name reported by two sources appears once.
        return new MeetingProbe(mic, cam,
            users.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), windows);
    }

    /// <summary>
    /// Returns true when any entry under the capability's consent key is in use, and adds each such
    /// app's short name to users. A missing key returns false and adds nothing.
    /// </summary>
    static bool AnyInUse(string capability, List<string> users)
    {
        bool any = false;
        using RegistryKey? root = Registry.CurrentUser.OpenSubKey(ConsentStore + "\\" + capability);
        if (root is null) return false;

        foreach (string name in root.GetSubKeyNames())
        {
            using RegistryKey? child = root.OpenSubKey(name);
            if (child is null) continue;

            // NonPackaged is a container whose subkeys each name one classic executable by its
            // path, so it is walked one level deeper. Every other subkey is a packaged app's own
            // entry.
            if (name.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string exe in child.GetSubKeyNames())
                {
                    using RegistryKey? entry = child.OpenSubKey(exe);
                    if (entry is not null && InUse(entry))
                    {
                        any = true;
                        users.Add(ExeName(exe));
                    }
                }
            }
            else if (InUse(child))
            {
                any = true;
                users.Add(PackageName(name));
            }
        }
        return any;
    }

    /// <summary>
    /// Adds every non-blank capture user to the list; true when at least
    /// one was added.
    /// </summary>
    internal static bool AddCaptureUsers(IEnumerable<string> captureUsers,
                                         List<string> users)
    {
        bool any = false;
        foreach (string user in captureUsers)
        {
            // Blank names neither count nor get added. For example, {"", " Zoom "} adds "Zoom" and
            // returns true.
            if (string.IsNullOrWhiteSpace(user)) continue;
            any = true;
            users.Add(user.Trim());
        }
        return any;
    }

    /// <summary>
    /// Process names owning an active session on any active capture
    /// endpoint.
    /// </summary>
    static List<string> ActiveCaptureSessionUsers()
    {
        var users = new List<string>();
        using var en = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        foreach (NAudio.CoreAudioApi.MMDevice device in
                 en.EnumerateAudioEndPoints(
                     NAudio.CoreAudioApi.DataFlow.Capture,
                     NAudio.CoreAudioApi.DeviceState.Active))
        {
            using (device)
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    using NAudio.CoreAudioApi.AudioSessionControl session =
                        sessions[i];
                    // Only sessions in the Active state count; other sessions on the same device
                    // are skipped.
                    if (session.State !=
                        NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive)
                        continue;
                    int pid = (int)session.GetProcessID;
                    if (pid <= 0) continue;
                    // A process that has exited or cannot be opened is left out without stopping
                    // the scan.
                    try
                    {
                        using var process =
                            System.Diagnostics.Process.GetProcessById(pid);
                        users.Add(process.ProcessName);
                    }
                    catch
                    {
                    }
                }
            }
        }
        // A name can repeat when one process has sessions on several devices; Probe dedupes it.
        return users;
    }

    static bool InUse(RegistryKey key)
    {
        // In use: a start time was stamped and the stop time is still zero.
        if (key.GetValue("LastUsedTimeStart") is not long start || start <= 0)
            return false;
        // A stop value that is missing or not a 64-bit integer also counts as not in use.
        return key.GetValue("LastUsedTimeStop") is long stop && stop == 0;
    }

    internal static string ExeName(string key)
    {
        // Classic apps: "C:#Program Files (x86)#Zoom#bin#ZoomStub.exe"
        // (occasionally slash-delimited).
        string last = key.Split('#', '\\').LastOrDefault() ?? key;
        // Example: "C:\Tools\Rec.EXE" splits to "Rec.EXE", and the case-insensitive suffix check
        // trims it to "Rec".
        return last.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? last[..^4]
            : last;
    }

    internal static string PackageName(string key)
    {
        // Packaged apps: "MicrosoftTeams_24050.1635.5080.7325_x64__8wekyb3d8bbwe"
        int cut = key.IndexOf('_');
        // cut > 0 keeps the whole key when it has no underscore or starts with one. The sample
        // above yields "MicrosoftTeams".
        return cut > 0 ? key[..cut] : key;
    }

    // ---- visible top-level windows (title + owning exe) -------------------

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int max);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    static IReadOnlyList<MeetingWindowInfo> VisibleWindows()
    {
        var names = new Dictionary<uint, string>();
        var windows = new List<MeetingWindowInfo>();
        // The callback returns true on every path, so enumeration continues past windows that are
        // hidden, untitled or that throw.
        EnumWindows((hWnd, _) =>
        {
            try
            {
                if (!IsWindowVisible(hWnd)) return true;
                // GetWindowText cuts titles longer than this 512-character buffer.
                var sb = new System.Text.StringBuilder(512);
                if (GetWindowText(hWnd, sb, sb.Capacity) <= 0) return true;
                GetWindowThreadProcessId(hWnd, out uint pid);
                // Names are cached per pid, so a process with many windows is looked up once. A
                // failed lookup is cached as "", and the window is still listed.
                if (!names.TryGetValue(pid, out string? exe))
                {
                    try
                    {
                        using var p = System.Diagnostics.Process.GetProcessById((int)pid);
                        exe = p.ProcessName;
                    }
                    catch { exe = ""; }
                    names[pid] = exe;
                }
                windows.Add(new MeetingWindowInfo(exe, sb.ToString()));
            }
            catch { }
            return true;
        }, IntPtr.Zero);
        return windows;
    }
}

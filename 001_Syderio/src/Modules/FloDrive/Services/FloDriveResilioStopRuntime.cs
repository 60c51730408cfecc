using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloDrive.Services;

// Windows-facing half of the stop (FloDriveResilioStopper.cs holds the
// decision): which processes are Resilio, and how each one is asked to close
// (through its service, or WM_CLOSE to its windows).
internal sealed class FloDriveResilioStopRuntime : IResilioStopRuntime
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public void Sleep(TimeSpan duration) => System.Threading.Thread.Sleep(duration);

    public IReadOnlyList<IResilioProcessHandle> FindResilio()
    {
        var list = new List<IResilioProcessHandle>();
        Process[] all;
        try { all = Process.GetProcesses(); }
        catch { return list; }

        Dictionary<int, string>? services = null;
        foreach (var p in all)
        {
            bool keep = false;
            try
            {
                // Processes kept in the list are owned by their Handle and disposed through it;
                // all others are disposed here.
                if (!FloDriveResilioInspector.IsResilioProcessName(p.ProcessName)) continue;

                // One service query for all of them.
                services ??= ResilioServiceControl.ServicesByProcess();
                var name = services.TryGetValue(p.Id, out var svc) ? svc : null;

                list.Add(new Handle(p, name));
                keep = true;
            }
            catch { }
            finally
            {
                if (!keep) p.Dispose();
            }
        }

        return list;
    }

    sealed class Handle : IResilioProcessHandle, IDisposable
    {
        readonly Process _p;
        public Handle(Process p, string? service) { _p = p; ServiceName = service; }

        public int Id => _p.Id;
        public string? ServiceName { get; }

        public bool HasExited
        {
            get
            {
                // Refresh is needed, or a cached HasExited could report a stale value.
                try { _p.Refresh(); return _p.HasExited; }
                catch { return true; }
            }
        }

        public bool AskToClose()
        {
            // A service process is stopped through its service only; its windows are not asked.
            if (ServiceName is not null) return ResilioServiceControl.Stop(ServiceName);

            // A process without a service has its windows asked to close.
            return ResilioWindows.PostCloseToWindowsOf(_p.Id) > 0;
        }

        public void Kill() => _p.Kill();
        public void Dispose() => _p.Dispose();
    }
}

internal static class ResilioWindows
{
    const uint WM_CLOSE = 0x0010;

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    // Asks every top-level window of the process to close and returns how
    // many were asked.
    public static int PostCloseToWindowsOf(int processId)
    {
        int asked = 0;
        try
        {
            EnumWindows((h, _) =>
            {
                GetWindowThreadProcessId(h, out var pid);
                // Only the posting is counted; a window may still ignore WM_CLOSE.
                if ((int)pid == processId && PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero))
                    asked++;
                // Returning true keeps the enumeration going through all top-level windows.
                return true;
            }, IntPtr.Zero);
        }
        catch { }
        return asked;
    }
}

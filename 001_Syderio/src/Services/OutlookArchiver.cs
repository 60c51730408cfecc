using System.Runtime.InteropServices;
using Syderio.Data;

namespace Syderio.Services;

/// <summary>
/// Connects to Outlook via COM late binding and indexes email Inbox and Sent Items folders into the local database.
/// COM is used (rather than Outlook object model assemblies) so no Outlook interop reference is needed at build time.
/// </summary>
public partial class OutlookArchiver : IDisposable
{
    private dynamic? _outlookApp;
    private readonly SyderioDatabase _db;

    private const int olFolderInbox = 6;
    private const int olFolderSentMail = 5;
    private const int olExchangeUserAddressEntry = 0;

    public const string OwnMailboxStoresKey = "EmailArchive.OwnMailboxStores";
    private const string FullScanKeyPrefix = "EmailArchive.FullScan.";
    private const string SubfolderFullScanKeyPrefix = "EmailArchive.SubfolderFullScan.";
    private const string SentMatchCutoffKeyPrefix = "EmailArchive.SentMatchCutoff.";
    private const string SentMatchFullScanKeyPrefix = "EmailArchive.SentMatchFullScan.";

    public OutlookArchiver(SyderioDatabase db)
    {
        _db = db;
    }

    public static bool IsOutlookRunning()
    {
        try
        {
            // Every returned Process holds a handle, so each is disposed before the result is
            // returned.
            var procs = System.Diagnostics.Process.GetProcessesByName("OUTLOOK");
            bool running = procs.Length > 0;
            foreach (var p in procs) p.Dispose();
            return running;
        }
        catch
        {
            // Any failure to enumerate processes is reported as not running, which stops attach
            // retries.
            return false;
        }
    }

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        [MarshalAs(UnmanagedType.LPStruct)] Guid clsid,
        IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    /// <summary>
    /// CLSID registered for Outlook.Application; GetActiveObject looks it up in the running object
    /// table, so it finds only an already-running instance.
    /// </summary>
    private static readonly Guid OutlookClsid = new("0006F03A-0000-0000-C000-000000000046");

    /// <param name="attachRetries">
    /// Number of additional attempts to attach to a running Outlook if the initial
    /// GetActiveObject call fails. Attempts are one second apart and are only
    /// repeated while an Outlook process is running.
    /// </param>
    /// <param name="launchIfNotRunning">If false and Outlook is not running, throws instead of starting it.</param>
    public void Connect(int attachRetries = 0, bool launchIfNotRunning = true)
    {
        // Runs attachRetries + 1 attach attempts at most; with the default of 0 a single failure
        // falls through to the launch path.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                GetActiveObject(OutlookClsid, IntPtr.Zero, out object obj);
                _outlookApp = (dynamic)obj;
                return;
            }
            catch
            {
                // Worth another retry only if Outlook is genuinely running.
                if (attempt >= attachRetries || !IsOutlookRunning()) break;
                System.Threading.Thread.Sleep(1000);
            }
        }

        // Checked again after the loop because attaching can fail while a process exists; in that
        // case CreateInstance is still attempted even when launching is not wanted.
        if (!launchIfNotRunning && !IsOutlookRunning())
            throw new InvalidOperationException("Outlook is not running.");

        var type = Type.GetTypeFromProgID("Outlook.Application");
        if (type is null)
            throw new InvalidOperationException("Outlook is not installed.");

        // Outlook runs as a single instance, so this usually returns the existing application if
        // one is running, otherwise it starts one.
        _outlookApp = Activator.CreateInstance(type);
    }

    /// <summary>
    /// Reports false when no Outlook is attached, the path is blank, or the folder
    /// cannot be resolved (resolution errors are treated as "no folder").
    /// </summary>
    public bool FolderExists(string outlookPath)
    {
        if (_outlookApp == null || string.IsNullOrWhiteSpace(outlookPath)) return false;
        try
        {
            var ns = _outlookApp.GetNamespace("MAPI");
            var folder = GetFolderByPath(ns, outlookPath);
            bool exists = folder != null;
            // The folder is a COM object held only for this check, so it is released at once.
            if (exists) Marshal.ReleaseComObject(folder);
            return exists;
        }
        catch
        {
            return false;
        }
    }
}

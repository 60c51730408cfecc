/*
 * Entry point that chooses what the tool does from its command-line arguments. The two elevated
 * commands, each a flag followed by a GUID, are handled before any UI is set up. Otherwise a mode
 * is chosen, and a named mutex allows one instance per user, session and mode. The process then
 * runs the watch loop, a silent resume, or the recovery window. In a user session, recover mode
 * also starts a hash-checked copy of this executable in watch-session mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Syderio.Tools.RestoreFloDrive
{
    internal static class Program
    {
        /// <summary>
        /// Copies this executable into a folder named after its SHA-256 hash (uppercase hex without
        /// dashes), so each distinct build gets its own copy. The copy is hashed again before it is
        /// started, and a mismatch throws.
        /// </summary>
        private static void StartLocalCompanion()
        {
            var source = Process.GetCurrentProcess().MainModule.FileName;
            var bytes = File.ReadAllBytes(source);
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            var folder = Path.Combine(RecoveryCoordinator.LocalFolder, "Recovery Companion", hash);
            Directory.CreateDirectory(folder);
            var executable = Path.Combine(folder, "RestoreFloDrive.exe");
            // An existing copy is not overwritten; the check below rejects it if its contents
            // differ.
            if (!File.Exists(executable))
            {
                using (var output = new FileStream(executable, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
            }
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(executable))
            {
                if (BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "") != hash)
                    throw new IOException("The local recovery companion does not match this release.");
            }
            Process.Start(new ProcessStartInfo(executable, "--watch-session")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Guid elevatedRecoverySession;
            // Needs exactly two arguments and a valid GUID. Anything else, such as the flag
            // followed by a non-GUID, falls through to the UI modes and ends up in recover mode.
            if (args.Length == 2 && args[0] == "--elevated-recovery" &&
                Guid.TryParse(args[1], out elevatedRecoverySession))
                return ProtectedRecoveryRunner.Run(elevatedRecoverySession);
            Guid repairedSession;
            if (args.Length == 2 && args[0] == "--repair-directory" &&
                Guid.TryParse(args[1], out repairedSession))
                return ProtectedRecoveryRunner.RepairDirectory(repairedSession);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The flags are matched case-insensitively anywhere in the arguments, and resume-only
            // wins if both are present.
            var mode = args.Any(a => string.Equals(a, "--resume-only", StringComparison.OrdinalIgnoreCase)) ? "resume-only" :
                       args.Any(a => string.Equals(a, "--watch-session", StringComparison.OrdinalIgnoreCase)) ? "watch-session" : "recover";
            // The mode is part of the mutex name, so the watch-session companion started below
            // does not collide with the recover instance that starts it.
            string name = "Local\\Syderio.RestoreFloDrive." + Environment.UserName + "." +
                Process.GetCurrentProcess().SessionId + "." + mode;
            bool createdNew;
            // The mutex is requested as initially owned and stays held until the using block ends,
            // which covers the whole run of the chosen mode.
            using (var singleInstance = new Mutex(true, name, out createdNew))
            {
                if (!createdNew)
                {
                    if (mode == "recover")
                        MessageBox.Show("FloDrive recovery is already running in this Windows session. Wait for its status window to finish.",
                            "Restore FloDrive", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Exit code 2 means another instance is running; only recover mode tells the
                    // user.
                    return 2;
                }
                var coordinator = new RecoveryCoordinator();
                if (mode == "watch-session")
                    return coordinator.WatchSession();
                if (mode == "resume-only")
                    return coordinator.RunAsync(mode, delegate(string ignored) { }).GetAwaiter().GetResult().Success ? 0 : 1;
                if (RecoveryCoordinator.IsUserSession())
                {
                    // Any failure to start the companion is ignored, so the recovery window still
                    // opens.
                    try { StartLocalCompanion(); }
                    catch { }
                }
                using (var form = new RecoveryForm(coordinator, mode))
                {
                    Application.Run(form);
                    return form.ExitCode;
                }
            }
        }
    }
}

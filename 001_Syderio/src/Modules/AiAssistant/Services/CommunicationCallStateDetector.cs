/*
 * Decides whether a call is active for the application that produced an audio event. The event's
 * process name is reduced to a family key, and every running process with the same key is checked
 * by searching its main window for a button whose name begins with a leave or hang-up label. The
 * first match returns true, while an unknown family, no match or any failure returns false, and
 * unexpected errors are only logged.
 */
using System;
using System.Diagnostics;
using System.Windows.Automation;
using Syderio.Helpers;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Determines whether the Microsoft Teams or WhatsApp application behind an
    /// audio session currently shows an active call in one of its windows.
    /// </summary>
    public static class CommunicationCallStateDetector
    {
        public static bool IsActiveCall(CallAudioEventArgs audio)
        {
            try
            {
                string sourceFamily = Family(audio.ProcessName);
                // An empty family means the name matches no known alias, so no process scan is
                // done.
                if (sourceFamily.Length == 0) return false;

                // Processes are matched by application family only. The call
                // state itself comes from UI Automation on their main window.
                foreach (Process candidate in Process.GetProcesses())
                {
                    // Each Process returned by GetProcesses is disposed here, whether it is
                    // skipped or checked.
                    using (candidate)
                    {
                        string candidateFamily;
                        // Reading ProcessName can throw for a process that has exited or cannot be
                        // accessed, so that process is skipped.
                        try { candidateFamily = Family(candidate.ProcessName); }
                        catch { continue; }
                        if (!string.Equals(candidateFamily, sourceFamily, StringComparison.Ordinal))
                            continue;

                        if (HasActiveCallControl(candidate)) return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[CallState] " + ex.Message);
            }
            return false;
        }

        public static string Family(string? processName)
        {
            // Removes ".exe" case-insensitively and lowercases the result, so "WhatsApp.exe"
            // becomes "whatsapp", and null becomes the empty string.
            string name = (processName ?? "")
                .Replace(".exe", "", StringComparison.OrdinalIgnoreCase)
                .ToLowerInvariant();
            if (name is "teams" or "ms-teams" or "msteams") return "teams";
            if (name is "whatsapp" or "whatsapp.root" or "whatsappbeta" or "whatsappdesktop")
                return "whatsapp";
            return "";
        }

        private static bool HasActiveCallControl(Process process)
        {
            IntPtr handle;
            try { handle = process.MainWindowHandle; }
            catch { return false; }
            // A zero handle means the process has no main window to inspect.
            if (handle == IntPtr.Zero) return false;

            try
            {
                AutomationElement? window = AutomationElement.FromHandle(handle);
                if (window == null) return false;

                Condition buttons = new PropertyCondition(
                    AutomationElement.ControlTypeProperty, ControlType.Button);
                // Only Button controls anywhere below the window are considered, and labels match
                // by prefix, so "Leave meeting" and "End call (Ctrl+E)" both count.
                foreach (AutomationElement button in window.FindAll(
                             TreeScope.Descendants, buttons))
                {
                    string name;
                    // A button can disappear between FindAll and reading its name, so a failed
                    // read skips that button.
                    try { name = button.Current.Name?.Trim() ?? ""; }
                    catch { continue; }

                    if (name.StartsWith("Leave", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("Hang up", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("End call", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("End voice call", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("End video call", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
                // UI Automation failures count as no active call control.
            }
            return false;
        }
    }
}

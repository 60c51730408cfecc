using System;
using Syderio.Modules.FloSync.Services;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

#pragma warning disable CS1591

namespace Syderio.Modules.FloSync.Views
{
    /// <summary>FloSync status screen </summary>
    public sealed partial class FloSyncView : UserControl
    {
        private enum State { Starting, Synced, Syncing, Paused, Error, Offline }

        /// <summary>
        /// Connects company-wide storage for a provider; alreadyAskedCompany true skips the share
        /// question when the caller has already asked it. Nothing happens when CloudOf returns null
        /// for the provider.
        /// </summary>
        private async Task ConnectCloudAsync(CloudProvider p, bool alreadyAskedCompany = false)
        {
            if (CloudOf(p) is { } c)
            {
                // A network storage has its own way in: there is no sign-in to continue and no
                // browser to open, so the provider prompt below would be a dead end.
                if (CloudProviderInfo.IsNetworkStorage(p)) { await ConnectNasAsync(); return; }
                // Members never reach the provider prompt; the refusal is only logged, with what
                // the page sees about the signed-in user, and no message is shown.
                if (!IsManager())
                {
                    WarnLog("[FloSync] connect " + CloudProviderInfo.DisplayName(p)
                        + " refused: this page does not see the signed-in user as the company owner or an admin ("
                        + OwnerCheckText(OwnerOverride) + ")");
                    return;
                }
                if (!alreadyAskedCompany && !AskCompanyShare(p)) return;
                // Read before connecting, while _last still holds the earlier state: a provider
                // already allocated as the company copy is recorded as "runner:" rather than
                // "connected:".
                var wasCompanyCopy = _last?.Cloud.FirstOrDefault(x => x.Provider == p)?.Allocated ?? false;
                HandoverTarget chosen = null;
                // Started without awaiting so the page can refresh into its connecting state
                // first; the callback stores the handover folder the manager picks so it can be
                // named in the record afterwards.
                var connecting = c.ConnectCompanyAsync(true, async (folders, ct) => chosen = await PickHandoverAsync(folders), default);
                RefreshAsync();
                var r = await connecting;
                // chosen stays null when the picker was never called, so the record can end with
                // an empty name.
                if (r.Ok) _service?.RecordCloudChange(p, (wasCompanyCopy ? "runner:" : "connected:") + chosen?.Name);
                Say(r.Message, MessageBoxButton.OK, MessageBoxImage.None);
                // Refreshed again once the connection has finished, to show the outcome.
                RefreshAsync();
            }
        }

        /// <summary>
        /// Adds a network share as company-wide storage, with the details the manager enters.
        /// </summary>
        public async Task ConnectNasAsync()
        {
            // Checks run in order: provider present, then manager rights, then the cloud link
            // installed, each with its own message.
            if (CloudOf(CloudProvider.Nas) is not { } c) { ShowStorageMessage("Network storage is not available on this PC.", true); return; }
            if (!IsManager()) { ShowStorageMessage("Only the owner or an admin can add company-wide storage.", true); return; }
            if (!c.Installed) { ShowStorageMessage("Cloud link not installed on this PC", true); return; }

            // A host-set NasDetailsOverride replaces the dialog; a null result means the manager
            // cancelled, and nothing is shown.
            var target = NasDetailsOverride != null ? NasDetailsOverride(c) : PromptNasDetails(c);
            if (target == null) return;
            ShowStorageMessage("Checking the network storage...", false);
            // Same rule as for other providers: an existing company copy is recorded as "runner:".
            var wasCompanyCopy = _last?.Cloud.FirstOrDefault(x => x.Provider == CloudProvider.Nas)?.Allocated ?? false;
            HandoverTarget chosen = null;
            var connecting = c.ConnectNasAsync(true, target, async (folders, ct) => chosen = await PickHandoverAsync(folders), default);
            RefreshAsync();
            var result = await connecting;
            if (result.Ok) _service?.RecordCloudChange(CloudProvider.Nas, (wasCompanyCopy ? "runner:" : "connected:") + chosen?.Name);
            ShowStorageMessage(result.Message, !result.Ok);
            RefreshAsync();
        }

        /// <summary>
        /// Signs the member in to their own cloud storage, opening the browser if there is
        /// no sign-in yet, and then asks which of their folders FloSync should make available.
        /// </summary>
        public async Task ConnectPersonal(CloudProvider p)
        {
            if (_service?.Personal is not { } ps) { ShowStorageMessage("Personal storage is not available on this PC.", true); return; }
            if (!ps.Installed) { ShowStorageMessage("Cloud link not installed on this PC", true); return; }

            if (!ps.HasSignIn(p))
            {
                ShowStorageMessage($"A browser window opened. Sign in to your own {CloudProviderInfo.DisplayName(p)} there.", false);
                var sign = await ps.SignInAsync(p);
                if (!sign.Ok) { ShowStorageMessage(sign.Message, true); return; }
                // Clears the browser notice once sign-in succeeds, before the folder picker opens.
                ShowStorageMessage("", false);
            }

            var folder = PersonalFolderOverride != null ? PersonalFolderOverride() : PickPersonalFolder(p);
            if (folder == null) return;
            string detail = null;
            // A non-null return is the reason the folder is refused, shown as is.
            var refused = ps.Rules.CheckFolder(folder, ps.Links, out detail, null);
            if (refused != null) { ShowStorageMessage(refused, true); return; }

            var suggested = PersonalRules.SuggestName(folder);
            var name = PersonalNameOverride != null ? PersonalNameOverride(suggested) : PromptPersonalName(suggested, p);
            // Null means the name prompt was cancelled; nothing is linked.
            if (name == null) return;

            var result = ps.Link(p, folder, name);
            ShowStorageMessage(result.Message, !result.Ok);
            UpdatePersonal();
        }
    }

    public static class FloSyncViewHost
    {
        /// <summary>Restarts Syderio from outside the page, so an app-wide settings change
        /// can take effect. Null when the page is shown by something that runs no app.</summary>
        public static System.Action RestartApp { get; set; }

        /// <summary>
        /// The Safe wrappers let host hooks throw without breaking the page: each failure turns
        /// into the hook's "unknown" answer, null or false, so an owner or admin check that throws
        /// denies.
        /// </summary>
        internal static IShareContext SafeShare()
        {
            try { return Share(); } catch { return null; }
        }

        internal static bool? SafeMayShareNow()
        {
            try { return MayShareNow(); } catch { return null; }
        }

        internal static bool SafeIsOwnerWhileSignedOut()
        {
            try { return IsOwnerWhileSignedOut(); } catch { return false; }
        }

        internal static string SafeCurrentUserId()
        {
            try { return CurrentUserId(); } catch { return null; }
        }

        internal static bool SafeCanShowDialogs()
        {
            try { return CanShowDialogs(); } catch { return false; }
        }

        internal static bool SafeIsOwner()
        {
            try { return IsOwner(); } catch { return false; }
        }

        internal static bool SafeIsAdmin()
        {
            try { return IsAdmin(); } catch { return false; }
        }

        internal static void SafeWarn(string text)
        {
            try { Warn(text); } catch { }
        }

        /// <summary>
        /// Defaults describe a host that runs no app: no dialogs, no owner or admin, warnings
        /// dropped.
        /// </summary>
        public static System.Func<bool> CanShowDialogs { get; set; } = () => false;

        public static System.Func<bool> IsOwner { get; set; } = () => false;

        public static System.Func<bool> IsAdmin { get; set; } = () => false;

        public static System.Action<string> Warn { get; set; } = _ => { };

        /// <summary>Access to the page's overlay flags from outside the page.</summary>
        public static System.Func<IFloSyncTraySwitches> Tray { get; set; } = () => null;

        /// <summary>What the page sees about who is signed in and whether they own the company
        /// in Syderio's store.</summary>
        public static System.Func<string> OwnerCheckText { get; set; } = () => "no running Syderio app";

        /// <summary>The user id Syderio currently has signed in, or null when nobody is signed in.</summary>
        public static System.Func<string> CurrentUserId { get; set; } = () => null;

        /// <summary>While nobody is signed in: true when the company owner signed in last.</summary>
        public static System.Func<bool> IsOwnerWhileSignedOut { get; set; } = () => false;

        /// <summary>The sharing side the page talks to, or null when the page is shown by something
        /// that does not run the sharing work.</summary>
        public static System.Func<IShareContext> Share { get; set; } = () => null;

        /// <summary>How sharing may act right now, as far as Syderio itself can tell: true =
        /// it should share, false = it should fall silent, null = nobody signed in.</summary>
        public static System.Func<bool?> MayShareNow { get; set; } = () => null;
    }
}

using System;
using System.IO;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Provider;
using Windows.Storage.Streams;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// FloSync's <see cref="ISyncRootShellRegistrar"/>: the <c>StorageProviderSyncRootManager</c>
    /// lifecycle plus the shell navigation-pane entry (<see cref="FloSyncNavigationPane"/>).
    /// </summary>
    internal sealed class FloSyncExplorerRegistrar : ISyncRootShellRegistrar
    {
        /// <summary>
        /// Compile-time switches for the Explorer entry and for holding files as placeholders.
        /// </summary>
        public const bool ExplorerSwitch = true;
        public const bool HeldAsPlaceholdersSwitch = true;

        public static bool Enabled => EnabledFor(Environment.MachineName);

        public static bool EnabledFor(string machineName) => EnabledFor(machineName, ExplorerSwitch);

        /// <summary>
        /// The machine name is taken but not used; the result is the switch alone.
        /// </summary>
        public static bool EnabledFor(string machineName, bool switchOn) => switchOn;

        public static bool HeldAsPlaceholdersEnabled => HeldAsPlaceholdersFor(Environment.MachineName, HeldAsPlaceholdersSwitch);

        /// <summary>
        /// Placeholders need both their own switch and the Explorer entry.
        /// </summary>
        public static bool HeldAsPlaceholdersFor(string machineName, bool switchOn) => switchOn && EnabledFor(machineName);

        private readonly string _iconResource;

        /// <param name="iconResource">Shell icon reference for FloSync's own entry.</param>
        public FloSyncExplorerRegistrar(string iconResource)
        {
            // Null becomes empty so the registration always gets a string.
            _iconResource = iconResource ?? "";
        }

        /// <summary>
        /// The pane icon reference (<c>path,index</c>) of the running executable.
        /// </summary>
        public static string DefaultIcon() => $"{Environment.ProcessPath},0";

        /// <summary>
        /// Returns the id Windows already holds for the current user and this root, or <c>null</c>
        /// when none is registered.
        /// </summary>
        public string FindId(string rootPath)
        {
            // No user SID means no registry lookup and a null result.
            string? sid = SyncRootShell.CurrentUserSid();
            return sid is null
                ? null
                : SyncRootShell.FindIdIn(SyncRootShell.ReadRegistry(sid), rootPath);
        }

        /// <summary>
        /// Composes FloSync's <see cref="StorageProviderSyncRootInfo"/> from its intent and registers it.
        /// </summary>
        public void Register(SyncRootShellInfo s)
        {
            // Blocks on the async folder lookup; a missing path surfaces as an exception here,
            // before anything is registered.
            StorageFolder folder = StorageFolder
                .GetFolderFromPathAsync(s.RootPath)
                .AsTask()
                .GetAwaiter()
                .GetResult();

            // Full hydration and always-full population: file contents are fetched in full and the
            // whole folder listing is provided up front.
            StorageProviderSyncRootManager.Register(new StorageProviderSyncRootInfo
            {
                Id = s.Id,
                Path = folder,
                DisplayNameResource = s.DisplayName,
                IconResource = _iconResource,
                HydrationPolicy = StorageProviderHydrationPolicy.Full,
                HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.None,
                PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull,
                InSyncPolicy = StorageProviderInSyncPolicy.Default,
                HardlinkPolicy = StorageProviderHardlinkPolicy.None,
                AllowPinning = true,
                ShowSiblingsAsGroup = false,
                Version = s.Version,
                ProviderId = s.ProviderId
            });

            // Called only after registration succeeded, so the pane never points at an
            // unregistered root.
            FloSyncNavigationPane.OnRegistered(s.Id, s.RootPath);
        }

        /// <summary>Removes the registration and tells FloSync's navigation pane.</summary>
        public void Unregister(string id)
        {
            StorageProviderSyncRootManager.Unregister(id);
            // Part of the id before the first '!' names the pane entry; with no separator, or one
            // at the very start, "FloSync" is used.
            int separator = id.IndexOf('!');
            FloSyncNavigationPane.OnUnregistered(separator > 0 ? id.Substring(0, separator) : "FloSync");
        }
    }
}

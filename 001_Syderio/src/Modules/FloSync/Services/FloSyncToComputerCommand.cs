using System;
using System.IO;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The hidden --flosync-to-computer action: moves FloSync's state from the Windows profile the
    /// machine chose into the computer's own folder. The exit code is the outcome's number, so 0
    /// means it was already done.
    /// </summary>
    public static class FloSyncToComputerCommand
    {
        public static int Run()
        {
            string registryFolder = CompanyDrive.Current.DesktopRegistryFolder;
            var options = FloSyncComputerMove.ForThisComputer(
                AppContext.BaseDirectory,
                Directory.Exists(registryFolder) ? registryFolder : null,
                Syderio.Helpers.Logger.Info);
            FloSyncMoveOutcome outcome = FloSyncComputerMove.Run(options);
            Syderio.Helpers.Logger.Info("[FloSync] moving FloSync to the computer: " + outcome + ".");
            return (int)outcome;
        }
    }
}

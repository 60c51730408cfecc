using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;
using System.Windows;

namespace Syderio.Modules.TimeTracker.Views
{
    /// <summary>Amber primary button: Confirm verifies/records a non-live suggestion; Change moves straight to the fix list.</summary>
    public enum AmberButton { None, Confirm, Change }

    /// <summary>
    /// Whether an amber slot's primary area shows buttons or a note.
    /// </summary>
    public enum AmberButtonMode { Buttons, Note }

}

/*
 * Declares the six results a cloud hand-off can report and the three first-run routes: legacy,
 * cloud join, or wait for cloud.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Syderio.Models;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio.Services
{
    public enum CloudHandOffResult { Started, Declined, Unverified, Postponed, PostponedForUnsavedEntry, Rejected }

    internal enum FirstRunRoute { Legacy, CloudJoin, WaitForCloud }
}

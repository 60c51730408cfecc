using System;
using System.Security.Principal;
using System.Windows;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>
    /// The wizard's steps, in the order it shows them.
    /// </summary>
    public enum OwnerSetupStep
    {
        Company,
        Projects,
        Bookings,
        People,
        Done
    }

    /// <summary>
    /// Skipped is not Open: the step is finished but had nothing to add.
    /// </summary>
    public enum StepState
    {
        /// Not done yet.
        Open,

        /// Done.
        Done,

        /// The firm has nothing to add, so the step was left out.
        Skipped
    }

    /// <summary>
    /// How the owner gives the project list.
    /// </summary>
    public enum ProjectsInputMode
    {
        /// Point at a folder and let SydeRio read them off.
        Folder,

        /// Type the names, which always works, even before the cloud has anything to show.
        Typed
    }

    /// <summary>What stands in the way of confirming a candidate project.</summary>
    public enum CandidateIssue
    {
        /// <summary>
        /// Only None lets a candidate be confirmed.
        /// </summary>
        None,
        Duplicate,
        Reserved,
        BadName,
        AlreadyProject
    }
}

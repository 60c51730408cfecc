using Syderio.Services.OwnerSetup;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Syderio.Views.OwnerSetup
{
    /// <summary>
    /// One step of the first-run setup wizard, framed so every step looks and behaves alike:
    /// the shell owns the progress strip, the Next/Back footer and the validation message,
    /// and asks the page for its content only.
    ///
    /// A step's page never observes the wizard; it raises <see cref="Changed"/> when its own
    /// content has something the footer should know about, and the shell re-reads the properties.
    /// </summary>
    internal interface IOwnerSetupPage
    {
        /// <summary>
        /// The step this page fills, which sets its place in the progress strip.
        /// </summary>
        OwnerSetupStep Step { get; }

        /// <summary>The step's own content, everything below its header.</summary>
        UIElement View { get; }

        /// <summary>Greyed out when false — eg no project dropped into the drive yet.</summary>
        bool NextEnabled { get; }

        /// <summary>Overrides the footer's "Next".</summary>
        string NextLabel { get; }

        /// <summary>A second choice beside Next — "I don't have any", "Not needed" — which
        /// marks the step finished and moves on just the same. Null hides it.</summary>
        string SecondaryLabel { get; }

        /// <summary>What the finish summary says about this step.</summary>
        StepState ResultState { get; }

        /// <summary>Raised when anything on the page that the footer or the result
        /// reads has changed. The shell re-reads <see cref="NextEnabled"/>,
        /// <see cref="NextLabel"/>, <see cref="SecondaryLabel"/> and
        /// <see cref="ResultState"/> when this fires.</summary>
        event Action Changed;

        /// <summary>Runs when Next is pressed. False keeps the wizard on this step —
        /// the page has already said what is wrong.</summary>
        Task<bool> NextAsync();

        /// <summary>Runs when the second choice is pressed; only ever called when
        /// <see cref="SecondaryLabel"/> is not null.</summary>
        Task<bool> SecondaryAsync();
    }
}

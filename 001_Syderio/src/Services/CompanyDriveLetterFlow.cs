// Syderio.Services/CompanyDriveLetterFlow.cs
// The first-device drive letter decision, as one pure flow.

// The logic lives here, the window only draws. That keeps it testable, and it
// makes "the owner never runs twice" and "a member never asks" hold by
// construction.
namespace Syderio.Services
{
    internal enum CompanyDriveLetterOutcome
    {
        /// <summary>A letter is in effect.</summary>
        Ready,
        /// <summary>The owner was asked and declined; nothing changed.</summary>
        Declined,
        /// <summary>There was no owner session; the member waits.</summary>
        WaitForOwner,
        /// <summary>No free drive letter D-Z on this computer.</summary>
        NoFreeLetter,
        /// <summary>The owner could not be signed in or saving failed.</summary>
        SaveFailed,
    }

    internal static class CompanyDriveLetterFlow
    {
        public const string WaitForOwnerText =
            "Your company's owner has not chosen the drive letter for your company files yet. Ask the owner to open Syderio on a computer first, then open Syderio again here.";
        public const string SaveFailedText =
            "Syderio could not save the drive letter. Check the internet connection and try again.";
        public const string NoFreeLetterText =
            "This computer has no free drive letter from D to Z. Free one in Windows and open Syderio again.";

        /// <summary>Owner attempts before the flow gives up.</summary>
        public const int MaxTries = 3;

        /// <summary>
        /// Runs the decision once. <paramref name="isOwner"/> tells whether this
        /// user is the company's owner;
        /// <paramref name="offered"/> the still-free letters D-Z;
        /// <paramref name="askOwner"/> the owner's chosen letter (or null for
        /// "Not the owner"), shown offering
        /// <paramref name="offered"/>; <paramref name="save"/> writes the letter.
        /// A declined window or three failed attempts is a clean no-op: the
        /// next launch asks again.
        /// </summary>
        public static async Task<(CompanyDriveLetterOutcome Outcome,
                                  char? Letter, string Message)> RunAsync(
            bool alreadyKnown,
            Func<Task<bool>> isOwner,
            Func<IReadOnlyList<char>> offered,
            Func<IReadOnlyList<char>, char?> askOwner,
            Func<char, Task<(bool Ok, string Error)>> save)
        {
            // The caller's own knowledge short-circuits the whole flow. The returned Letter is
            // null here, so callers must not read it on this path.
            if (alreadyKnown)
                return (CompanyDriveLetterOutcome.Ready, null, "");

            bool owner;
            // A failed ownership check counts as "not owner", so an error sends a member to wait
            // instead of showing the window.
            try { owner = await isOwner(); } catch { owner = false; }
            if (!owner)
                return (CompanyDriveLetterOutcome.WaitForOwner, null,
                    WaitForOwnerText);

            // The offered list is taken once and reused for every attempt, so a retry never offers
            // a letter the first window did not.
            IReadOnlyList<char> letters = offered();
            if (letters.Count == 0)
                return (CompanyDriveLetterOutcome.NoFreeLetter, null,
                    NoFreeLetterText);

            string lastError = SaveFailedText;
            for (int attempt = 0; attempt < MaxTries; attempt++)
            {
                char? choice = askOwner(letters);
                // A letter outside the offered set is treated like closing the window, so a faulty
                // window cannot save a letter that is in use. Both the check and the save use
                // upper case, so 'e' matches an offered 'E'.
                if (choice is not char picked
                    || !letters.Contains(char.ToUpperInvariant(picked)))
                {
                    // Not the owner, or the window was closed
                    return (CompanyDriveLetterOutcome.Declined, null, "");
                }

                bool ok;
                string error;
                // Any throw from save becomes a failed attempt carrying the exception message, and
                // the owner is asked again up to MaxTries times.
                try { (ok, error) = await save(char.ToUpperInvariant(picked)); }
                catch (Exception ex) { (ok, error) = (false, ex.Message); }

                if (ok)
                    return (CompanyDriveLetterOutcome.Ready,
                        char.ToUpperInvariant(picked), "");

                // A blank error keeps the generic text, so the final SaveFailed message is never
                // empty. Only the last attempt's error is reported.
                lastError = string.IsNullOrWhiteSpace(error)
                    ? SaveFailedText
                    : error;
            }

            return (CompanyDriveLetterOutcome.SaveFailed, null, lastError);
        }
    }
}

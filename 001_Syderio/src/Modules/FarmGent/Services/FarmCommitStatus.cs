using Syderio.Services;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.FarmGent.Services
{
    /// <summary>
    /// What a save of a farm row came to. Unchanged and Nothing both mean nothing was written, but
    /// Nothing marks a blank new row.
    /// </summary>
    public enum FarmCommitStatus
    {
        /// <summary>The row changed and was recorded, or added.</summary>
        Saved,

        /// <summary>An existing row was deleted.</summary>
        Removed,

        /// <summary>The save found nothing that differs, so nothing was written.</summary>
        Unchanged,

        /// <summary>Validation failed; the row is left open with its errors set.</summary>
        Invalid,

        /// <summary>There is nothing to carry out — a fresh row left blank.</summary>
        Nothing
    }
}

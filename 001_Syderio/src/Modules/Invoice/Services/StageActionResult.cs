/*
 * A stage action made no change, proposed a change, or confirmed one.
 */
using Syderio.Modules.Invoice.Models;
using Syderio.Services;
using Syderio.Shell;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.Invoice.Services
{
    public enum StageActionResult { NoChange, Proposed, Confirmed }
}

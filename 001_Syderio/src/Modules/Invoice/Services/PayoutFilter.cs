/*
 * Three payout views: due now, coming up, or all; DueNow is the default.
 */
using Syderio.Modules.Invoice.Models;
using Syderio.Services;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.Invoice.Services
{
    public enum PayoutFilter { DueNow, ComingUp, All }
}

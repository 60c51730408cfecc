/*
 * Declares the states of a farm-only connection, the decision between farm-only and company
 * start-up, and the next step to take.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Syderio.Modules.FarmGent.Services;

namespace Syderio.Services
{
    public enum FarmOnlyConnectState { Ready, NeedsSignIn, Offline, NoFarmAccess, CompanyLogin, Busy, Connecting }
    public enum FarmOnlyDecision { FarmOnly, Company, NoAccess, Unknown }
    public enum FarmOnlyStartStep { OpenFarmOnly, ContinueCompanyStartUp, AskTryAgainOrExit }
}

using System.Windows;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Shell;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// What a join prompt is about, so the surface that accepts it can re-evaluate that request rather
    /// than poll. "General" is the catch-all: every surface re-checks and nothing is missed.
    /// </summary>
    public enum JoinContext { General, Request, CreateCompany, Invite, Decision, Domain }
}

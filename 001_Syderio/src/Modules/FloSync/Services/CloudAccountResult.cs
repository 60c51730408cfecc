namespace Syderio.Modules.FloSync.Services;

/// <summary>The result of the company marker checks.</summary>
public sealed record CloudAccountResult(CloudAccountOutcome Outcome, string? CompanyId, string? Error)
{
    /// <summary>True when the run may carry on.</summary>
    public bool Allowed => Outcome is CloudAccountOutcome.Ok or CloudAccountOutcome.Created
                                   or CloudAccountOutcome.Adopted or CloudAccountOutcome.KeyChanged;
}

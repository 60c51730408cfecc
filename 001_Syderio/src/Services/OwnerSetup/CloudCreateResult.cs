namespace Syderio.Services.OwnerSetup;

/// <summary>What one cloud create call said.</summary>
public sealed record CloudCreateResult(
    CloudCreateKind Kind,
    Guid? ProjectId,
    Guid? SetupRequestId,
    string? Detail = null);

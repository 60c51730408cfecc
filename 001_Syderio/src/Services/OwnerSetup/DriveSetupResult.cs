/*
 * Result of a drive setup attempt: outcome, optional drive letter and message.
 */
namespace Syderio.Services.OwnerSetup;

public sealed record DriveSetupResult(
    DriveSetupOutcome Outcome,
    char? Letter,
    string Message);

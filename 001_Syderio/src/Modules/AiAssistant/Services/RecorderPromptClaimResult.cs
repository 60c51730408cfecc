/*
 * Pairs a recorder claim with a lease generation number.
 */
namespace Syderio.Modules.AiAssistant.Services;

internal sealed record RecorderPromptClaimResult(
    MeetingRecorderClaimService.RecorderClaim Claim,
    long LeaseGeneration);

/*
 * Declares a private nested enum of three bucket modes: Verified, Optimistic, Proposals.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public partial class AiTimesheetAllocator
    {
        private enum BucketMode { Verified, Optimistic, Proposals }
    }
}

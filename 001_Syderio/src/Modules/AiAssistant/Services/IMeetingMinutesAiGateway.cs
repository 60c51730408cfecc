/*
 * Declares the one call that meeting-minutes processing uses to send a prompt to an AI model. The
 * call names its stage, model, token limit and structured output format, takes a cancellation
 * token, and returns the reply as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.AiAssistant.Services
{
    internal interface IMeetingMinutesAiGateway
    {
        Task<string> SendJsonAsync(
            MeetingMinutesAiStage stage,
            string prompt,
            string model,
            int maxTokens,
            AiStructuredOutputFormat outputFormat,
            CancellationToken cancellationToken);
    }
}

/*
 * A check with a key, a label and a description, which runs asynchronously and returns a
 * FloCheckOutcome.
 */
using System.Threading.Tasks;

namespace Syderio.Modules.AiAssistant.Services.Notices
{
    public interface IFloCheck
    {
        string Key { get; }
        string Label { get; }
        string Description { get; }
        Task<FloCheckOutcome> CheckAsync();
    }
}

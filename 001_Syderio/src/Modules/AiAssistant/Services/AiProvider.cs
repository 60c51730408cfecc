using System;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Which large-language-model service Flo talks to. Selectable per project; the provider the
    /// session was started with is fixed for that session (a different provider means a fresh system
    /// prompt and tool set, so mixing mid-conversation isn't offered).
    /// </summary>
    public sealed class AiProvider
    {
        /// <summary>
        /// When true, <see cref="AnthropicMessagesClient"/> sends a <c>cache_control</c> breakpoint on
        /// the system blocks and on the last tool. Anthropic-specific (their prompt-cache header);
        /// other providers' OpenAI-compatible chat endpoints don't accept this field and would reject
        /// the request, so the client gates it behind this flag.
        /// </summary>
        public bool SupportsPromptCache { get; init; } = true;

        /// <summary>
        /// When false, <see cref="SyderioAiChatService"/> uses its existing non-streaming chat
        /// method (the "thinking…" pipeline step). When true it uses the streaming chat method,
        /// which drives the structured step pipeline (thinking / searching / editing). GPT's
        /// OpenAI-compatible path is non-streaming, so it stays false; Claude sets true.
        /// </summary>
        public bool SupportsStreaming { get; init; } = true;

        /// <summary>True when the provider is reached over the OpenAI-style chat path (GPT).</summary>
        public bool UsesOpenAiChat { get; init; }

        /// <summary>
        /// Short internal id — persisted on the project (<c>Flo.Provider.Project::&lt;project&gt;</c>) and
        /// the app-wide default (<c>Flo.Provider.Default</c>).
        /// </summary>
        public string Name { get; init; } = "claude";

        /// <summary>
        /// Shown to users; Name, not this, is what gets persisted.
        /// </summary>
        public string DisplayName { get; init; } = "Claude (Anthropic)";

        /// <summary>
        /// The model id to send for a requested model. Claude passes it through unchanged; GPT maps
        /// the Claude tiers onto its own (opus → sol, sonnet → terra, everything else → luna).
        /// </summary>
        public string? ResolveModel(string? requestedModel)
        {
            // Claude passes the requested id through unchanged, null included. Only the GPT path
            // maps ids.
            if (!UsesOpenAiChat) return requestedModel;
            var model = requestedModel ?? "";
            // The order of checks matters: an id holding both "opus" and "sonnet" maps to sol.
            // Null or empty falls through to luna.
            if (model.Contains("sol", StringComparison.OrdinalIgnoreCase)
                || model.Contains("opus", StringComparison.OrdinalIgnoreCase))
                return "gpt-5.6-sol";
            if (model.Contains("terra", StringComparison.OrdinalIgnoreCase)
                || model.Contains("sonnet", StringComparison.OrdinalIgnoreCase))
                return "gpt-5.6-terra";
            return "gpt-5.6-luna";
        }

        /// <summary>
        /// The shared provider instances. AiProviderRegistry.ByName returns these same two objects.
        /// </summary>
        public static readonly AiProvider Claude = new()
        {
            Name = "claude",
            DisplayName = "Claude (Anthropic)",
            SupportsPromptCache = true,
            SupportsStreaming = true,
        };

        public static readonly AiProvider Gpt = new()
        {
            Name = "gpt",
            DisplayName = "GPT (OpenAI)",
            SupportsPromptCache = false,
            SupportsStreaming = false,
            UsesOpenAiChat = true,
        };
    }
}

using System.Net.Http;
using System.Text;
using System.Text.Json;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Talks to ChatGPT through Syderio's backend. The desktop client never holds an
/// OpenAI key; the server keeps OpenAI credentials out of desktop clients.
/// </summary>
internal sealed class OpenAiChatService
{
    /// <summary>Max times to retry after a rate-limit (429) before giving up.</summary>
    private const int MaxRateLimitRetries = 8;
    /// <summary>Safety cap on a single wait so a weird/huge header can't hang us.</summary>
    private const int MaxRateLimitWaitSeconds = 120;
    private readonly SyderioApiClient _api;

    /// <summary>Optional: called with a short status string while waiting out a
    /// rate limit. Null = wait silently.</summary>
    public Action<string>? OnRateLimitWait { get; init; }

    /// <summary>Optional: called when the assistant runs an internal tool,
    /// so the UI can show a small footer line. Arg = tool name.</summary>
    public Action<string>? OnToolActivity { get; init; }

    /// <summary>Optional: called with visible reply text as it arrives.</summary>
    public Action<string>? OnTextDelta { get; init; }

    /// <summary>Optional request deadline. Null = no deadline.</summary>
    public TimeSpan? RequestTimeout { get; init; }

    /// <summary>True when the last failure is account-wide — i.e. retrying won't
    /// help until the whole account's limit resets.</summary>
    public bool LastFailureIsAccountWide { get; private set; }

    /// <summary>True when the provider rejects the request because the workspace
    /// or account is out of spend/credit.</summary>
    public bool LastFailureIsOutOfCredit { get; private set; }

    /// <summary>The raw failure body from the most recent GPT call.</summary>
    public string? LastFailureBody { get; private set; }

    public OpenAiChatService(SyderioApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>
    /// One chat turn through GPT with optional device-side tools: the reply is read from the
    /// stream, any function calls are run here and their outputs fed back, up to
    /// <paramref name="maxToolRounds"/> rounds. Returns (FinalText, ErrorMessage, ToolCalls);
    /// FinalText null means failure.
    /// </summary>
    public async Task<(string? FinalText, string? ErrorMessage, List<FloToolCall> ToolCalls)> SendAsync(
        string? cachedSystem,
        string? liveSystem,
        IReadOnlyList<AssistantChatMessage> messages,
        string model,
        int maxTokens,
        IReadOnlyList<FloTool>? tools,
        int maxToolRounds,
        CancellationToken ct,
        string? forceToolFirstRound = null,
        AiStructuredOutputFormat? structuredOutput = null)
    {
        LastFailureIsAccountWide = false;
        LastFailureIsOutOfCredit = false;
        LastFailureBody = null;
        var toolCalls = new List<FloToolCall>();
        // The stable part leads so the provider's prompt cache sees the same prefix every turn.
        var instructions = string.IsNullOrWhiteSpace(liveSystem)
            ? cachedSystem ?? ""
            : (cachedSystem ?? "") + "\n\n" + liveSystem;
        var input = new List<object>(messages.Select(m => new { role = m.Role, content = m.Content }));
        var timeout = RequestTimeout ?? TimeSpan.FromMinutes(5);
        // Text the model wrote in tool rounds stands in when the last round has none.
        var roundTexts = new List<string>();
        try
        {
            for (int round = 0; round <= maxToolRounds; round++)
            {
                ct.ThrowIfCancellationRequested();
                var json = JsonSerializer.Serialize(BuildPayload(model, maxTokens, instructions, input, tools,
                    round == 0 ? forceToolFirstRound : null, structuredOutput));
                string body;
                int retries = 0;
                while (true)
                {
                    try
                    {
                        var stream = await _api.PostOpenAiChatStreamAsync(json, timeout, ct);
                        body = await ReadResponsesStreamAsync(stream, ct);
                        break;
                    }
                    catch (SyderioApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                        && retries < MaxRateLimitRetries && ex.Kind != SyderioApiErrorKind.LimitReached
                        && !AiCreditState.IsOutOfCredit(ex)
                        && (ex.RetryAfterSeconds ?? 30) <= MaxRateLimitWaitSeconds)
                    {
                        // A capacity wait never spends a tool round.
                        var wait = ex.RetryAfterSeconds ?? 30;
                        OnRateLimitWait?.Invoke($"⏳ Pausing ~{wait}s (GPT rate limit) — I'll carry on…");
                        await Task.Delay(TimeSpan.FromSeconds(wait), ct);
                        retries++;
                    }
                }

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                RecordUsage(model, root);
                if (GetIncompleteResponseError(root) is { } incomplete)
                {
                    LastFailureBody = body;
                    return (null, TryExtractError(body) ?? incomplete, toolCalls);
                }

                var output = root.TryGetProperty("output", out var outputEl) ? outputEl : default;
                var text = new StringBuilder();
                var calls = new List<(string CallId, string Name, string Arguments)>();
                if (output.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in output.EnumerateArray())
                    {
                        var type = item.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "";
                        if (type == "message" && item.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var part in content.EnumerateArray())
                                if (part.TryGetProperty("type", out var pt) && pt.GetString() == "output_text"
                                    && part.TryGetProperty("text", out var pText))
                                    text.Append(pText.GetString());
                        }
                        else if (type == "function_call")
                        {
                            calls.Add((item.TryGetProperty("call_id", out var id) ? id.GetString() ?? "" : "",
                                item.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                                item.TryGetProperty("arguments", out var args) ? args.GetString() ?? "" : ""));
                        }
                    }
                }

                if (calls.Count == 0)
                {
                    var final = text.Length > 0 ? text.ToString() : string.Join("\n\n", roundTexts);
                    if (string.IsNullOrWhiteSpace(final))
                        return (null, "GPT returned an empty reply.", toolCalls);
                    try { OnTextDelta?.Invoke(final); } catch { /* a UI hook never breaks a turn */ }
                    return (final, null, toolCalls);
                }

                if (text.Length > 0) roundTexts.Add(text.ToString());
                var results = new List<(string CallId, string Result)>();
                foreach (var (callId, name, arguments) in calls)
                {
                    var tool = tools?.FirstOrDefault(x => x.Name == name);
                    string result;
                    if (tool is null)
                        result = $"Tool \"{name}\" is not available.";
                    else
                    {
                        try { OnToolActivity?.Invoke(name); } catch { }
                        try { result = await tool.Execute(ParseArguments(arguments)); }
                        catch (Exception ex) { result = "Tool error: " + ex.Message; }
                    }
                    toolCalls.Add(new FloToolCall(name, string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments, Truncate(result, 200)));
                    results.Add((callId, result));
                }
                input.AddRange(ToolRoundInputItems(output, results));
                // On the last permitted round, drop tools so the model answers in text.
                if (round + 1 >= maxToolRounds) tools = null;
            }
            return roundTexts.Count > 0
                ? (string.Join("\n\n", roundTexts), null, toolCalls)
                : (null, "GPT did not finish within the allowed tool rounds.", toolCalls);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (null, "Stopped.", toolCalls);
        }
        catch (SyderioApiException ex)
        {
            LastFailureIsOutOfCredit = AiCreditState.IsOutOfCredit(ex);
            LastFailureIsAccountWide = ex.Kind == SyderioApiErrorKind.LimitReached;
            LastFailureBody = ex.ResponseBody;
            return (null, ClaudeService.FriendlyError(ex), toolCalls);
        }
        catch (TaskCanceledException)
        {
            return (null, "GPT took too long to reply (timeout). Try again or shorten the question.", toolCalls);
        }
        catch (HttpRequestException)
        {
            return (null, "No internet connection — the assistant needs to be online.", toolCalls);
        }
    }

    /// <summary>
    /// Builds the Responses API request payload. The stable system is separate
    /// from the turn-specific live system so provider prompt caching has a stable
    /// prefix.
    /// </summary>
    internal static object BuildPayload(
        string model, int maxTokens,
        string instructions, IReadOnlyList<object> input,
        IReadOnlyList<FloTool>? tools, string? forceTool,
        AiStructuredOutputFormat? structuredOutput = null)
    {
        // Every request streams with store disabled and asks for encrypted reasoning back, which
        // is what lets ToolRoundInputItems replay reasoning items on the next round without
        // server-side storage.
        var payload = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["instructions"] = instructions,
            ["input"] = input,
            ["max_output_tokens"] = maxTokens,
            ["stream"] = true,
            ["store"] = false,
            ["include"] = new[] { "reasoning.encrypted_content" },
            ["reasoning"] = new { effort = model.Contains("sol", StringComparison.OrdinalIgnoreCase)
                ? "high"
                : model.Contains("terra", StringComparison.OrdinalIgnoreCase)
                    ? "medium"
                    : "low" },
        };

        // Tools and tool_choice are sent together or not at all; a null or empty tool list leaves
        // both keys out, so forceTool is ignored then.
        if (tools is { Count: > 0 })
        {
            payload["tools"] = tools.Select(t => new
            {
                type = "function",
                name = t.Name,
                description = t.Description,
                parameters = t.InputSchema
            }).ToArray();
            // A blank or whitespace forceTool means the model may choose freely; otherwise that
            // one named function is required.
            payload["tool_choice"] = string.IsNullOrWhiteSpace(forceTool)
                ? "auto"
                : new { type = "function", name = forceTool };
        }

        if (structuredOutput is not null)
        {
            // Strict json_schema output constrains the reply text to the given schema.
            payload["text"] = new
            {
                format = new
                {
                    type = "json_schema",
                    name = structuredOutput.Name,
                    schema = structuredOutput.Schema,
                    strict = true
                }
            };
        }

        return payload;
    }

    /// <summary>
    /// Builds the input items for the next Responses API round after local tools
    /// run. OpenAI requires the model's assistant-side function-call context to
    /// be echoed as opaque input items before the matching tool outputs.
    /// </summary>
    internal static List<object> ToolRoundInputItems(
        JsonElement output, IReadOnlyList<(string CallId, string Result)> toolResults)
    {
        var items = new List<object>();
        // A non-array output (missing, null or object) adds no echoed items, and only the tool
        // outputs are sent.
        if (output.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in output.EnumerateArray())
            {
                // Items without a string "type" count as "" and are dropped.
                var type = item.TryGetProperty("type", out var itemType)
                    && itemType.ValueKind == JsonValueKind.String
                    ? itemType.GetString() ?? ""
                    : "";

                // Echo back the model's own assistant-side reasoning / function_call items
                // verbatim. This is only valid alongside store:false plus
                // include:["reasoning.encrypted_content"].
                if (type is "reasoning" or "function_call")
                    items.Add(item.Clone());
            }
        }
        // Outputs follow all echoed items, in the order of toolResults; each call id is expected
        // to match a function_call echoed above.
        foreach (var (callId, result) in toolResults)
        {
            items.Add(new
            {
                type = "function_call_output",
                call_id = callId,
                output = result
            });
        }
        return items;
    }

    internal static string? GetIncompleteResponseError(JsonElement root)
    {
        // A missing or non-string status counts as a failure rather than success, so a malformed
        // reply never passes as complete.
        if (!root.TryGetProperty("status", out var statusValue)
            || statusValue.ValueKind != JsonValueKind.String)
        {
            return "GPT returned no completion status. Flo kept the source unchanged; try again.";
        }

        var status = statusValue.GetString() ?? "";
        // Only "completed", in any case, counts as success; "incomplete", "failed" and any other
        // value produce a message.
        if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase))
            return null;

        string reason = "";
        if (root.TryGetProperty("incomplete_details", out var details)
            && details.ValueKind == JsonValueKind.Object
            && details.TryGetProperty("reason", out var reasonValue)
            && reasonValue.ValueKind == JsonValueKind.String)
        {
            reason = reasonValue.GetString() ?? "";
        }

        return string.IsNullOrWhiteSpace(reason)
            ? "GPT did not finish its reply. Flo kept the source unchanged; try again."
            : $"GPT did not finish its reply ({reason}). Flo kept the source unchanged; try again.";
    }

    /// <summary>
    /// Bad or empty argument JSON falls back to an empty object, so callers always get an object
    /// element. Clone keeps the element valid after the document is disposed.
    /// </summary>
    static JsonElement ParseArguments(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            return doc.RootElement.Clone();
        }
        catch
        {
            using var doc = JsonDocument.Parse("{}");
            return doc.RootElement.Clone();
        }
    }

    /// <summary>
    /// Pull GPT usage out of a Responses payload and log it. Never throws and
    /// never affects the reply; logging failures are swallowed.
    /// </summary>
    static void RecordUsage(string model, JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("usage", out var usage)) return;
            long input = GetLong(usage, "input_tokens");
            long output = GetLong(usage, "output_tokens");
            // Cached input tokens are optional in the payload and stay 0 when absent; the last
            // argument to Record is always 0 here.
            long cachedRead = 0;
            if (usage.TryGetProperty("input_tokens_details", out var details))
                cachedRead = GetLong(details, "cached_tokens");

            FloUsageMeter.Record(model, input, output, cachedRead, 0);
        }
        catch { }
    }

    /// <summary>
    /// A missing or non-number field reads as 0. A number outside the long range makes GetInt64
    /// throw, which RecordUsage swallows.
    /// </summary>
    static long GetLong(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : 0;

    static string? TryExtractError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Returns null when the body isn't JSON or has no error.message, so callers can fall
            // back to the raw body.
            if (doc.RootElement.TryGetProperty("error", out var err) &&
                err.TryGetProperty("message", out var msg))
                return msg.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads a Responses SSE stream, ignoring per-token deltas and finishing on
    /// the final response object. This matters because a normal Responses POST
    /// is otherwise one final body, and proxies or tunnels can kill that single
    /// silent response long before OpenAI finishes slow reasoning.
    /// </summary>
    internal static async Task<string> ReadResponsesStreamAsync(
        Stream stream, CancellationToken ct)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var doneItems = new List<JsonElement>();
        string? finalResponse = null;
        string? streamError = null;

        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // Only SSE data lines matter; event names, comments and blank separators are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            if (data.Length == 0) continue;
            if (data == "[DONE]") break;

            // A data line that isn't valid JSON throws out of this method instead of ending in the
            // synthetic result below.
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var typeValue)
                && typeValue.ValueKind == JsonValueKind.String
                    ? typeValue.GetString() ?? ""
                    : "";

            switch (type)
            {
                case "response.completed":
                case "response.incomplete":
                case "response.failed":
                    // Completed, incomplete and failed all count as final; the response object is
                    // kept raw and the incomplete/failed status inside it is left for the caller
                    // to judge.
                    if (root.TryGetProperty("response", out var response)
                        && response.ValueKind == JsonValueKind.Object)
                        finalResponse = response.GetRawText();
                    break;

                case "response.output_item.done":
                    // Finished output items are kept only for the fallback result, in case the
                    // stream stops before a final event.
                    if (root.TryGetProperty("item", out var item)
                        && item.ValueKind == JsonValueKind.Object)
                        doneItems.Add(item.Clone());
                    break;

                case "error":
                    var message = root.TryGetProperty("message", out var messageValue)
                        && messageValue.ValueKind == JsonValueKind.String
                            ? messageValue.GetString()
                            : null;
                    // The error text may sit at the top level or under error.message; the
                    // top-level one wins.
                    if (message == null
                        && root.TryGetProperty("error", out var error)
                        && error.ValueKind == JsonValueKind.Object
                        && error.TryGetProperty("message", out var errorMessage)
                        && errorMessage.ValueKind == JsonValueKind.String)
                        message = errorMessage.GetString();
                    streamError = message ?? "stream error";
                    break;
            }

            // Reading stops as soon as a final response is seen, so later lines are never read.
            if (finalResponse != null) break;
        }

        if (finalResponse != null) return finalResponse;

        // A malformed or partial stream still returns a JSON object the
        // response parser can recognise as incomplete/failed.
        return JsonSerializer.Serialize(new
        {
            status = streamError == null ? "incomplete" : "failed",
            error = new { message = streamError ?? "the reply stream ended early" },
            output = doneItems
        });
    }

    private static string Truncate(string text, int max)
        => string.IsNullOrEmpty(text) || text.Length <= max ? text : text[..max] + "...";
}

/*
 * Runs in the background over new chat messages, asks an AI model for at most three long-lived
 * facts, screens them, and stores them through FloMemoryService as personal or company memory. A
 * per-thread cursor of the last processed message id keeps the same messages from being sent
 * twice; it lives in a JSON file under local application data and is cached in memory after the
 * first load. The number of stored facts builds up in the same state until TakeDisclosureLine
 * hands it out once and resets it. One lock guards the cache and the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Syderio.Modules.AiAssistant.Services;

public sealed class FloMemoryExtractorService
{
    /// <summary>
    /// Single shared instance; the private constructor blocks any other, so all callers share one
    /// cache and one lock.
    /// </summary>
    public static FloMemoryExtractorService Instance { get; } = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private const int MaxFactsPerQuietThread = 3;
    private readonly object _lock = new();
    private ExtractState? _state;

    private FloMemoryExtractorService() { }

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syderio", "flo-memory-extractor.json");

    public void QueueAssistantThread(Syderio.Modules.AiAssistant.Models.AssistantThread thread,
        IReadOnlyList<Syderio.Modules.AiAssistant.Models.AssistantMessage> messages)
    {
        // Project threads may yield company facts only; other local threads may also yield
        // personal ones.
        if (thread.IsProject)
            QueueLocal(thread.Id, messages, allowPersonal: false, allowCompany: true);
        else
            QueueLocal(thread.Id, messages, allowPersonal: true, allowCompany: true);
    }

    public void QueueCloudThread(Syderio.Modules.Chat.Models.ChatThread thread,
        IReadOnlyList<Syderio.Modules.Chat.Models.ChatMessage> messages, bool isPrivateFloChat)
        => QueueCloud(thread.Id, messages, allowPersonal: isPrivateFloChat, allowCompany: true);

    /// <summary>
    /// Returns a one-time notice for the user and clears the count, so a second call returns null
    /// until another extraction stores facts.
    /// </summary>
    public string? TakeDisclosureLine()
    {
        lock (_lock)
        {
            var state = LoadStateLocked();
            if (state.PendingDisclosureCount <= 0) return null;
            var n = state.PendingDisclosureCount;
            state.PendingDisclosureCount = 0;
            SaveStateLocked(state);
            return n == 1
                ? "(I noted 1 thing from our last chat - say 'list my memory' to review or 'forget...' to remove.)"
                : $"(I noted {n} things from our last chat - say 'list my memory' to review or 'forget...' to remove.)";
        }
    }

    private void QueueLocal(string threadId, IReadOnlyList<Syderio.Modules.AiAssistant.Models.AssistantMessage> messages,
        bool allowPersonal, bool allowCompany)
    {
        if (messages.Count == 0) return;
        // Fire-and-forget: the caller does not wait, and any exception is logged rather than
        // rethrown.
        _ = Task.Run(async () =>
        {
            try
            {
                var state = LoadState();
                state.LocalLastMessageId.TryGetValue(threadId, out var lastId);
                // Example: with lastId 12 and messages 10, 13 and 15, only 13 and 15 are kept. A
                // thread with no cursor yet gets 0, so every message with a positive id counts.
                var fresh = messages.Where(m => m.Id > lastId).OrderBy(m => m.Id).ToList();
                if (fresh.Count == 0) return;
                // The cursor moves forward and is saved before extraction, so these messages are
                // not offered again even if the model call later fails.
                state.LocalLastMessageId[threadId] = messages.Max(m => m.Id);
                SaveState(state);
                // Extraction needs at least one non-blank user message; a run of Flo-only replies
                // only moves the cursor.
                if (!fresh.Any(m => m.Role == "user" && !string.IsNullOrWhiteSpace(m.Content))) return;
                await ExtractAndSaveAsync("local chat", string.Join("\n",
                        fresh.Select(m => $"{(m.Role == "assistant" ? "Flo" : "User")}: {m.Content}")),
                    allowPersonal, allowCompany);
            }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloMemoryExtractor] local: {ex.Message}"); }
        });
    }

    private void QueueCloud(Guid threadId, IReadOnlyList<Syderio.Modules.Chat.Models.ChatMessage> messages,
        bool allowPersonal, bool allowCompany)
    {
        if (messages.Count == 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var threadKey = threadId.ToString();
                var state = LoadState();
                state.CloudLastMessageId.TryGetValue(threadKey, out var lastSeenId);
                var startIndex = 0;
                if (!string.IsNullOrWhiteSpace(lastSeenId))
                {
                    // Cloud ids are matched as strings. If the saved id is not in the list,
                    // startIndex stays 0 and the whole list is treated as new.
                    var found = messages.ToList().FindIndex(m => m.Id.ToString() == lastSeenId);
                    if (found >= 0) startIndex = found + 1;
                }
                var fresh = messages.Skip(startIndex).Where(m => !string.IsNullOrWhiteSpace(m.Body)).ToList();
                // The cursor is the last message in list order, whether or not its body was blank.
                state.CloudLastMessageId[threadKey] = messages.Last().Id.ToString();
                SaveState(state);
                if (!fresh.Any(m => !m.FromFlo)) return;
                await ExtractAndSaveAsync("cloud chat", string.Join("\n",
                        fresh.Select(m => $"{(m.FromFlo ? "Flo" : "User")}: {m.Body}")),
                    allowPersonal, allowCompany);
            }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloMemoryExtractor] cloud: {ex.Message}"); }
        });
    }

    private async Task ExtractAndSaveAsync(string source, string transcript, bool allowPersonal, bool allowCompany)
    {
        if (!allowPersonal && !allowCompany) return;
        // Keeps the first 5000 characters, so the end of a long transcript is dropped.
        transcript = Trunc(transcript, 5000);
        if (string.IsNullOrWhiteSpace(transcript)) return;

        var tiers = allowPersonal ? "personal or company" : "company only; personal facts are forbidden in this chat";
        var system =
            "You extract durable memory candidates for Flo. Default to saving NOTHING. " +
            "Apply the month test: only extract facts that would still be useful in a month. " +
            "Ignore tasks, status updates, reminders, opinions, one-off project chatter and anything already obvious from the current chat. " +
            "Never extract salary, banking, HR, health, disciplinary or other sensitive personal data. " +
            "Personal facts may only be about the user in a private 1:1 Flo chat. Company facts must be standing team knowledge, standards, procedures or reusable client/company context. " +
            "Return at most 3 items. Return ONLY a JSON array of objects: " +
            "{\"tier\":\"personal|company\",\"title\":\"3-6 words\",\"category\":\"general|preference|procedure|standard|client|lesson\",\"content\":\"one self-contained sentence\"}.";
        var msgs = new List<Syderio.Modules.AiAssistant.Models.AssistantChatMessage>
        {
            new("user", $"Allowed tiers: {tiers}\n\nNew chat messages:\n{transcript}"),
        };
        // A fresh client is built for each extraction. Item1 of the reply tuple is taken as the
        // model's text.
        var extractor = new ClaudeService { Provider = AiProviderRegistry.ForModel("claude-haiku-5-5") };
        var reply = (await extractor.SendAsync(system, msgs, "claude-haiku-5-5", 800)).Item1;
        // Caps the result at three even if the model returns more than its prompt allows.
        var facts = ParseFacts(reply).Take(MaxFactsPerQuietThread).ToList();
        if (facts.Count == 0) return;

        var saved = 0;
        foreach (var fact in facts)
        {
            var content = (fact.Content ?? "").Trim();
            // The word screen checks content and title together by plain substring. "Bank"
            // therefore also matches "banking" and "bankruptcy", and "warning" rejects any fact
            // that mentions it.
            if (string.IsNullOrWhiteSpace(content) || ContainsSensitiveWord($"{content} {fact.Title}")) continue;
            // A tier that is missing or not allowed for this chat drops the fact without saving
            // it.
            var tier = (fact.Tier ?? "").Trim().ToLowerInvariant();
            if (tier == "personal" && allowPersonal)
            {
                var ok = (await FloMemoryService.Instance.AddPersonalAsync(content, fact.Title, fact.Category, $"{source} extractor")).Item1;
                if (ok) saved++;
            }
            else if (tier == "company" && allowCompany)
            {
                var state = (await FloMemoryService.Instance.AddCompanyAsync(content, fact.Title, fact.Category, $"{source} extractor", "Flo", true)).Item1;
                // Company facts count toward the notice only when the store returns "pending"; any
                // other result is not counted.
                if (state == "pending") saved++;
            }
        }
        if (saved > 0) AddDisclosure(saved);
    }

    private static List<MemoryFactCandidate> ParseFacts(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return new();
        var text = reply.Trim();
        // Takes the span from the first '[' to the last ']', so prose around the JSON array is
        // ignored. Example: "Here: [{...}] done" parses "[{...}]". Bad JSON gives an empty list.
        var start = text.IndexOf('[');
        var end = text.LastIndexOf(']');
        if (start < 0 || end <= start) return new();
        try
        {
            return JsonSerializer.Deserialize<List<MemoryFactCandidate>>(text[start..(end + 1)], JsonOptions) ?? new();
        }
        catch { return new(); }
    }

    private void AddDisclosure(int count)
    {
        lock (_lock)
        {
            var state = LoadStateLocked();
            state.PendingDisclosureCount += count;
            SaveStateLocked(state);
        }
    }

    private ExtractState LoadState()
    {
        // Returns a copy so background tasks can change it outside the lock; SaveState then makes
        // that copy the cached state.
        lock (_lock) return LoadStateLocked().Clone();
    }

    private void SaveState(ExtractState state)
    {
        lock (_lock)
        {
            _state = state;
            SaveStateLocked(state);
        }
    }

    private ExtractState LoadStateLocked()
    {
        // The file is read only while nothing is cached. A missing or unreadable file leaves a new
        // empty state, which is cached from then on.
        if (_state != null) return _state;
        try
        {
            if (File.Exists(StatePath))
                _state = JsonSerializer.Deserialize<ExtractState>(File.ReadAllText(StatePath), JsonOptions) ?? new();
        }
        catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloMemoryExtractor] state load: {ex.Message}"); }
        return _state ??= new();
    }

    /// <summary>
    /// Writes the whole state as indented JSON and creates the folder first. Errors are logged, so
    /// the in-memory state may be ahead of the file.
    /// </summary>
    private static void SaveStateLocked(ExtractState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloMemoryExtractor] state save: {ex.Message}"); }
    }

    /// <summary>
    /// Case-insensitive substring check against a fixed word list; null counts as empty and matches
    /// nothing.
    /// </summary>
    private static bool ContainsSensitiveWord(string? text)
    {
        var t = (text ?? "").ToLowerInvariant();
        return new[] { "salary", "salaris", "bank", "banking", "account number", "payslip", "bonus", "disciplinary", "warning", "medical", "health", "diagnosis", "passport", "id number", "tax number" }
            .Any(t.Contains);
    }

    /// <summary>
    /// Cuts by UTF-16 length; shorter strings are returned unchanged.
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Persisted form: local cursors are numeric message ids and cloud cursors are message id
    /// strings, both keyed by thread id.
    /// </summary>
    private sealed class ExtractState
    {
        public Dictionary<string, long> LocalLastMessageId { get; set; } = new();
        public Dictionary<string, string> CloudLastMessageId { get; set; } = new();
        public int PendingDisclosureCount { get; set; }

        public ExtractState Clone() => new()
        {
            LocalLastMessageId = LocalLastMessageId.ToDictionary(kv => kv.Key, kv => kv.Value),
            CloudLastMessageId = CloudLastMessageId.ToDictionary(kv => kv.Key, kv => kv.Value),
            PendingDisclosureCount = PendingDisclosureCount,
        };
    }

    /// <summary>
    /// One item of the model's JSON array. Every field may be null, and the extractor checks each
    /// one.
    /// </summary>
    private sealed class MemoryFactCandidate
    {
        [JsonPropertyName("tier")] public string? Tier { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("category")] public string? Category { get; set; }
        [JsonPropertyName("content")] public string? Content { get; set; }
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One problem another system on this machine is reporting.
/// </summary>
/// <summary>
/// SinceUtc is when the reporter first noticed it, not when FloSync read the folder.
/// </summary>
public sealed record ReportedProblem(string Code, string Text, DateTime? SinceUtc);

/// <summary>
/// How the reporter's problem list arrives in the folder list reply.
/// </summary>
public static class ReportedProblemsJson
{
    /// <summary>The most a folder may ask for at once, so one chatty module cannot fill the reply.</summary>
    public const int MaxProblems = 5;

    /// <summary>Longer text is cut, after a line break is turned into a space.</summary>
    public const int MaxTextLength = 300;

    /// <summary>
    /// Lowercase ASCII letters, digits and '-' only, 1 to 32 characters; codes in any other form
    /// are dropped rather than repaired.
    /// </summary>
    private static readonly Regex CodePattern = new("^[a-z0-9-]{1,32}$", RegexOptions.CultureInvariant);

    public static JsonArray ToJson(IReadOnlyList<ReportedProblem> problems)
    {
        var array = new JsonArray();
        foreach (var problem in Clean(problems))
        {
            var item = new JsonObject
            {
                ["code"] = problem.Code,
                ["text"] = problem.Text,
            };
            if (problem.SinceUtc is { } since)
            {
                // Round-trip ISO 8601 in UTC. A value of unspecified kind is treated as local time
                // by ToUniversalTime.
                item["sinceUtc"] = since.ToUniversalTime().ToString("o");
            }
            array.Add(item);
        }
        return array;
    }

    /// <summary>
    /// Reads the list above.
    /// Null when the reply has no such list at all.
    /// </summary>
    public static IReadOnlyList<ReportedProblem>? FromJson(JsonNode? node)
    {
        try
        {
            if (node is not JsonArray array)
            {
                return null;
            }

            var found = new List<ReportedProblem>();
            foreach (var entry in array)
            {
                if (entry is not JsonObject obj)
                {
                    continue;
                }

                string? code = null;
                string? text = null;
                DateTime? since = null;
                try
                {
                    code = obj["code"]?.GetValue<string>();
                    text = obj["text"]?.GetValue<string>();
                }
                catch
                {
                    // A code or text that is not a string drops only this entry, not the whole
                    // list.
                    continue;
                }

                try
                {
                    // Text without an offset is read as UTC. A missing or unparsable value leaves
                    // since null, and the entry is kept anyway.
                    if (DateTime.TryParse(obj["sinceUtc"]?.GetValue<string>(),
                            null,
                            System.Globalization.DateTimeStyles.AdjustToUniversal
                            | System.Globalization.DateTimeStyles.AssumeUniversal,
                            out var parsed))
                    {
                        since = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                    }
                }
                catch
                {
                    since = null;
                }

                if (code != null && text != null)
                {
                    found.Add(new ReportedProblem(code, text, since));
                }
            }

            var cleaned = Clean(found);
            // A list that is present but has nothing usable in it becomes null, the same as no
            // list at all.
            return cleaned.Count > 0 ? cleaned : null;
        }
        catch
        {
            return null;
        }
    }

    private static List<ReportedProblem> Clean(IEnumerable<ReportedProblem> problems)
        => problems.Where(p => p != null
                               && CodePattern.IsMatch(p.Code ?? "")
                               && !string.IsNullOrWhiteSpace(p.Text))
            .Select(p => p with { Text = Flatten(p.Text) })
            .Take(MaxProblems)
            .ToList();

    private static string Flatten(string text)
    {
        var clean = text.Replace("\r", " ").Replace("\n", " ").Trim();
        // For example, a 400-character text becomes its first 297 characters plus "...", exactly
        // 300 characters.
        return clean.Length <= MaxTextLength ? clean : clean[..(MaxTextLength - 3)] + "...";
    }
}

/// <summary>
/// Turns what other systems reported in the folder list reply into health issues on those systems' computers.
/// </summary>
public static class ReportedProblemsRule
{
    public const string CodePrefix = "reported-";

    public static IEnumerable<(string DeviceId, HealthIssue Issue)> Evaluate(HealthContext c)
    {
        foreach (var device in ComputerHealthRules.Computers(c.Snapshot, c.NowUtc))
        {
            var problems = device.Problems;
            if (problems == null || problems.Count == 0)
            {
                continue;
            }

            foreach (var problem in problems)
            {
                // The code is prefixed, so reported problems cannot collide with built-in issue
                // codes. Every reported problem is raised as an Error, whatever it says.
                yield return (device.DeviceId,
                    new HealthIssue(CodePrefix + problem.Code,
                        problem.Text,
                        problem.SinceUtc,
                        HealthSeverity.Error));
            }
        }
    }
}

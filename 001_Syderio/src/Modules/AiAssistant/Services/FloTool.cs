using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// One callable tool exposed to the model.
/// InputSchema should be the JSON Schema object used by the provider function format.
/// </summary>
public sealed class FloTool
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// By default the tool takes no parameters: an empty object schema with no required fields.
    /// </summary>
    public object InputSchema { get; init; } = new
    {
        type = "object",
        properties = new { },
        required = Array.Empty<string>()
    };

    /// <summary>Returns a JSON string, text error message, or PENDING:&lt;guid&gt; for confirmed writes.</summary>
    public Func<JsonElement, Task<string>> Execute { get; init; } =
        _ => Task.FromResult("");
}

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Locates the folder that holds the payroll rulebook's JSON files.
/// </summary>
public static class PayrollRulebookLocation
{
    public const string EnvVar = "SYDERIO_PAYROLL_RULEBOOK";

    /// <summary>
    /// The on-disk payroll rule files (<c>*.json</c>). A <c>SYDERIO_PAYROLL_RULEBOOK</c> override wins; otherwise the
    /// <c>rulebook/payroll</c> folder next to the binary. Null if the chosen folder holds no rule files.
    /// </summary>
    public static string? PayrollFolder()
    {
        var env = Environment.GetEnvironmentVariable(EnvVar);
        // A whitespace-only override counts as unset and falls through to the folder beside the
        // program.
        if (!string.IsNullOrWhiteSpace(env))
        {
            // A set override never falls back: if its folder is missing or holds no rule files,
            // the result is null.
            return HasRules(env) ? env : null;
        }

        var dir = Path.Combine(AppContext.BaseDirectory, "rulebook", "payroll");
        return HasRules(dir) ? dir : null;
    }

    /// <summary>
    /// Only *.json files directly in the folder count. Subfolders are not searched, and a missing
    /// folder gives false rather than an exception.
    /// </summary>
    private static bool HasRules(string folder)
        => Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.json").Any();
}

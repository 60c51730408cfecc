/*
 * Maps a CYVENIX stage number to display text in three forms. Numbers outside 1–6 get a fallback
 * string instead of an exception.
 */
namespace Syderio.Modules.Invoice.Models;

/// <summary>
/// CYVENIX stage labels for Stages 1–6.
/// </summary>
public static class CyvenixStages
{
    /// <summary>
    /// Any out-of-range value, such as 0 or 7, returns "(no stage)" rather than an empty string.
    /// </summary>
    public static string ShortName(int s) => s switch
    {
        1 => "Stage 1 — Inception",
        2 => "Stage 2 — Concept & viability",
        3 => "Stage 3 — Design development",
        4 => "Stage 4 — Documentation & procurement",
        5 => "Stage 5 — Contract admin & inspection",
        6 => "Stage 6 — Close-out",
        _ => "(no stage)",
    };

    /// <summary>
    /// Example: 4 gives "Stage 4"; 7 or -1 gives an empty string.
    /// </summary>
    public static string Compact(int s) => s switch
    {
        >= 1 and <= 6 => $"Stage {s}",
        _ => "",
    };

    /// <summary>
    /// Same wording as ShortName without the "Stage n —" prefix; out-of-range values give an empty
    /// string.
    /// </summary>
    public static string Description(int s) => s switch
    {
        1 => "Inception",
        2 => "Concept & viability",
        3 => "Design development",
        4 => "Documentation & procurement",
        5 => "Contract admin & inspection",
        6 => "Close-out",
        _ => "",
    };
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Services;

/// <summary>
/// Owner-synced capture preferences. Missing file or absent values fall back to
/// local preferences or defaults. All logic is pure/testable.
/// </summary>
public sealed class CaptureSettingsFile
{
    [JsonPropertyName("slotMinutes")] public int? SlotMinutes { get; set; }
    [JsonPropertyName("captureIntervalSeconds")] public int? CaptureIntervalSeconds { get; set; }
    /// <summary>
    /// Missing JSON properties keep these true defaults, so an owner file that omits a flag never
    /// turns capture off.
    /// </summary>
    [JsonPropertyName("captureEnabled")] public bool CaptureEnabled { get; set; } = true;
    [JsonPropertyName("conversationCaptureEnabled")] public bool ConversationCaptureEnabled { get; set; } = true;
    [JsonPropertyName("documentTextEvidenceEnabled")] public bool DocumentTextEvidenceEnabled { get; set; } = true;
    [JsonPropertyName("setBy")] public string? SetBy { get; set; }
    [JsonPropertyName("setAtUtc")] public DateTime? SetAtUtc { get; set; }
}

public sealed record EffectiveCaptureSettings(
    int SlotMinutes,
    int CaptureIntervalSeconds,
    bool CaptureEnabled,
    bool SlotSetByOwner,
    bool CaptureIntervalSetByOwner,
    bool CaptureDisabledByOwner,
    string CaptureIntervalSource,
    bool ConversationCaptureEnabled = true,
    bool ConversationCaptureDisabledByOwner = false,
    bool DocumentTextEvidenceEnabled = true,
    bool DocumentTextEvidenceDisabledByOwner = false);

public static class CaptureSettingsPolicy
{
    public const int MinSlotMinutes = 3;
    public const int MaxSlotMinutes = 120;
    public const int DefaultSlotMinutes = 15;
    public const int MinCaptureIntervalSeconds = 5;
    public const int MaxCaptureIntervalSeconds = 300;
    public const int DefaultCaptureIntervalSeconds = 10;

    public const string CaptureIntervalSourceOwner = "owner";
    public const string CaptureIntervalSourceLocal = "local";
    public const string CaptureIntervalSourceDefault = "default";

    public static CaptureSettingsFile? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // The literal JSON "null" deserializes to null and is treated like a missing file.
            return JsonSerializer.Deserialize<CaptureSettingsFile>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static EffectiveCaptureSettings Resolve(CaptureSettingsFile? ownerFile, int? localSlotMinutes, int? localCaptureIntervalSeconds)
    {
        var slot = ClampSlot(localSlotMinutes ?? DefaultSlotMinutes);
        var cap = ClampCaptureInterval(localCaptureIntervalSeconds ?? DefaultCaptureIntervalSeconds);
        // A local value is reported as "local" even when clamping changed it.
        var capSource = localCaptureIntervalSeconds is { } ? CaptureIntervalSourceLocal : CaptureIntervalSourceDefault;

        if (ownerFile is null)
            return new EffectiveCaptureSettings(slot, cap, true, false, false, false, capSource, true, false);

        var captureEnabled = ownerFile.CaptureEnabled;
        // Conversation and document-text capture are forced off whenever capture as a whole is
        // off.
        var conversationEnabled = captureEnabled && ownerFile.ConversationCaptureEnabled;
        var documentTextEnabled = captureEnabled && ownerFile.DocumentTextEvidenceEnabled;
        var slotOwner = ownerFile.SlotMinutes is { } sm;
        var capOwner = ownerFile.CaptureIntervalSeconds is { } cs;

        // Owner values override local ones but are still clamped, for example an owner slot of 1
        // becomes 3 and 500 becomes 120.
        if (slotOwner)
            slot = ClampSlot(ownerFile.SlotMinutes!.Value);
        else
            slot = ClampSlot(localSlotMinutes ?? DefaultSlotMinutes);

        if (capOwner)
        {
            cap = ClampCaptureInterval(ownerFile.CaptureIntervalSeconds!.Value);
            capSource = CaptureIntervalSourceOwner;
        }
        else
        {
            cap = ClampCaptureInterval(localCaptureIntervalSeconds ?? DefaultCaptureIntervalSeconds);
            capSource = localCaptureIntervalSeconds is { } ? CaptureIntervalSourceLocal : CaptureIntervalSourceDefault;
        }

        return new EffectiveCaptureSettings(
            slot,
            cap,
            captureEnabled,
            slotOwner,
            capOwner,
            !captureEnabled,
            capSource,
            conversationEnabled,
            !ownerFile.ConversationCaptureEnabled,
            documentTextEnabled,
            !ownerFile.DocumentTextEvidenceEnabled);
    }

    public static int ClampSlot(int slotMinutes) => Math.Min(MaxSlotMinutes, Math.Max(MinSlotMinutes, slotMinutes));

    public static int ClampCaptureInterval(int captureIntervalSeconds) =>
        Math.Min(MaxCaptureIntervalSeconds, Math.Max(MinCaptureIntervalSeconds, captureIntervalSeconds));

    /// <summary>Wall-clock slot start, never crossing midnight.</summary>
    public static DateTime RoundDownToSlot(DateTime dt, int slotMinutes)
    {
        // Up to 60 minutes the slot is aligned within the hour, for example 10:47 with 15 becomes
        // 10:45; with 45 it becomes 10:45 and the hour restarts at :00.
        if (slotMinutes <= 60)
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute - (dt.Minute % slotMinutes), 0);

        // Longer slots align from midnight, for example 13:10 with 90 is minute 790, which rounds
        // down to 720, giving 12:00.
        var minutesOfDay = dt.Hour * 60 + dt.Minute;
        var downed = minutesOfDay - (minutesOfDay % slotMinutes);
        return dt.Date.AddMinutes(downed);
    }

    public static DateTime RoundUpToSlot(DateTime dt, int slotMinutes)
    {
        var roundedDown = RoundDownToSlot(dt, slotMinutes);
        // A time already on a boundary is returned unchanged; the next boundary can fall on the
        // following midnight.
        var next = roundedDown.AddMinutes(slotMinutes);
        var nextHour = roundedDown.Date.AddHours(roundedDown.Hour + 1);
        if (slotMinutes <= 60 && next > nextHour) next = nextHour;
        return roundedDown < dt ? next : roundedDown;
    }

    public static string Serialize(CaptureSettingsFile file) =>
        JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true });
}

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What a computer reports back about a handover it took in or could not.</summary>
public sealed record HandoverStatus(
    CloudProvider Provider, string DeviceId, string DeviceName, string HandoverId,
    string State, string? Reason, DateTime UpdatedUtc)
{
    public const string Accepted = "accepted";
    public const string Failed = "failed";

    /// <summary>
    /// Plain ordinal comparison: Parse accepts only these two exact lower-case values.
    /// </summary>
    public bool IsAccepted => State == Accepted;

    public bool IsFailed => State == Failed;
}

/// <summary>
/// The receipt of a handover from the computer that took it in (or that could not):
/// a small status file in the same member folder as the handover itself.
/// </summary>
public static class CloudHandoverStatusStore
{
    public static string Serialize(HandoverStatus s)
    {
        var file = new JsonObject
        {
            ["provider"] = CloudProviderInfo.Key(s.Provider),
            ["deviceId"] = s.DeviceId.ToUpperInvariant(),
            ["deviceName"] = s.DeviceName,
            ["handoverId"] = s.HandoverId,
            ["state"] = s.State,
            ["reason"] = s.Reason,
            ["updatedUtc"] = s.UpdatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
        };
        return file.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Null for a file that is not a valid status file; such a file is ignored.</summary>
    public static HandoverStatus? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json ?? "") is not JsonObject o) return null;

            var provider = CloudProviderInfo.FromKey(o["provider"]?.GetValue<string>());
            var deviceId = o["deviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            var handoverId = o["handoverId"]?.GetValue<string>();
            var state = o["state"]?.GetValue<string>();

            // The same id and length limits as the handover meta, so a status file with anything
            // else is ignored.
            if (provider == null || !FloSyncRegistry.IsValidDeviceId(deviceId)
                || string.IsNullOrEmpty(handoverId) || handoverId.Length > 64)
                return null;
            if (state != HandoverStatus.Accepted && state != HandoverStatus.Failed) return null;

            if (!DateTime.TryParse(o["updatedUtc"]?.GetValue<string>(), null,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var updated))
                return null;

            var reason = o["reason"]?.GetValue<string>();
            // Over-long reasons are cut to 500 characters instead of making the whole file
            // invalid.
            if (reason is { Length: > 500 }) reason = reason[..500];

            return new HandoverStatus(provider.Value, deviceId!, o["deviceName"]?.GetValue<string>() ?? "",
                handoverId, state!, reason, DateTime.SpecifyKind(updated, DateTimeKind.Utc));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The status this computer has left in a member's folder, or null.</summary>
    public static HandoverStatus? Read(string memberFolder, string deviceId)
    {
        try
        {
            var file = CloudHandoverStore.StatusFileFor(memberFolder, deviceId);
            // A missing, unreadable or invalid status file gives null.
            return file != null && File.Exists(file) ? Parse(File.ReadAllText(file)) : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Write(string memberFolder, HandoverStatus s)
    {
        var file = CloudHandoverStore.StatusFileFor(memberFolder, s.DeviceId)
                   ?? throw new InvalidOperationException("status file outside the cloud folder");
        Directory.CreateDirectory(memberFolder);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, Serialize(s));
        // Written through a temporary file and replaced in one move, the same way as the handover
        // file, so readers never see a partly written status.
        File.Move(tmp, file, overwrite: true);
    }
}

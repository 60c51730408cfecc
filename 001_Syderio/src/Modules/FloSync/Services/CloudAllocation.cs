// CloudAllocation.cs - who runs the cloud sync, decided by the company owner.
//
// Each member company has its own cloud folder. This module reads and writes the runner
// pick in that folder's company.json.

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Who the owner chose to run the cloud sync for a company.</summary>
public sealed record CloudAllocation(
    string RunnerDeviceId,
    string RunnerName,
    string AllocatedBy,
    DateTime AllocatedUtc,
    string? HandoverId = null);

/// <summary>One member's company.json, read or updated without changing anything else in it.</summary>
public static class CloudCompanyFile
{
    /// <summary>The whole file. An unreadable file reads as empty.</summary>
    public static JsonObject ReadObject(string memberFolder)
    {
        try
        {
            string path = CloudMemberStore.CompanyFile(memberFolder);
            // A file that is missing, unparseable or whose root is not an object falls through to
            // an empty object.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) return o;
        }
        catch { }
        return new JsonObject();
    }

    /// <summary>Read change write the one file. Everything in it that is not changed stays.</summary>
    public static void Update(string memberFolder, CloudProvider p, Action<JsonObject> change)
    {
        string path = CloudMemberStore.CompanyFile(memberFolder);
        // The path is checked before any write, so company.json can never be written outside the
        // member's cloud folder.
        if (!CloudMemberStore.IsInsideFolder(path, memberFolder))
            throw new InvalidOperationException("company file outside the cloud folder");
        // A file that exists but cannot be read stops the update, so its other data is not lost.
        string? text = File.Exists(path) ? File.ReadAllText(path) : null;
        JsonObject o;
        try { o = text is not null && JsonNode.Parse(text) is JsonObject r ? r : new JsonObject(); }
        catch (JsonException) { o = new JsonObject(); }
        // The provider key is written on every update, whatever the change does.
        o["provider"] = CloudProviderInfo.Key(p);
        change(o);
        Directory.CreateDirectory(memberFolder);
        // Writing a temporary file first and moving it over the real one means a reader sees
        // either the old file or the new one, never half of it.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }
}

public static class CloudAllocationStore
{
    /// <summary>Only the owner may name or clear the runner.</summary>
    public static bool CanAllocate(bool isOwner) => isOwner;

    /// <summary>The runner from one company's file. Null when there is none, or the file is damaged.</summary>
    public static CloudAllocation? Read(string memberFolder)
    {
        try
        {
            JsonObject o = CloudCompanyFile.ReadObject(memberFolder);
            // Device ids are trimmed and upper-cased before checking, so a hand-edited id in any
            // case still matches this computer.
            string? rd = o["runnerDeviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            if (!FloSyncRegistry.IsValidDeviceId(rd)) return null;
            string name = o["runnerName"]?.GetValue<string>() ?? "";
            string by = o["allocatedBy"]?.GetValue<string>() ?? "";
            // Names longer than 128 characters are cut the same way Allocate cuts them.
            if (name.Length > 128) name = name[..128];
            // A missing or unparseable time drops the whole pick, since the stale check and token
            // decision both measure from it.
            if (!DateTime.TryParse(o["allocatedUtc"]?.GetValue<string>(), null,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                  | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime at))
                return null;
            // Parsing assumes and adjusts to UTC, so the kind is set to Utc for later comparisons
            // with UtcNow.
            return new(rd!, name, by, DateTime.SpecifyKind(at, DateTimeKind.Utc),
                       o["handoverId"]?.GetValue<string>());
        }
        catch { return null; }
    }

    /// <summary>Record the owner's pick for one company.</summary>
    public static void Allocate(string memberFolder, CloudProvider p, CloudAllocation a, bool isOwner)
    {
        if (!CanAllocate(isOwner))
            throw new UnauthorizedAccessException(
                "Only the company owner can choose the computer that syncs the cloud.");
        if (!FloSyncRegistry.IsValidDeviceId(a.RunnerDeviceId.ToUpperInvariant()))
            throw new ArgumentException("not a device id");
        CloudCompanyFile.Update(memberFolder, p, o =>
        {
            o["runnerDeviceId"] = a.RunnerDeviceId.ToUpperInvariant();
            o["runnerName"] = a.RunnerName.Length > 128 ? a.RunnerName[..128] : a.RunnerName;
            o["allocatedBy"] = a.AllocatedBy;
            o["allocatedUtc"] = a.AllocatedUtc.ToUniversalTime().ToString("o");
            o["handoverId"] = a.HandoverId;
            // A fresh pick removes any earlier unlink note, so ReadUnlinkNote cannot report an old
            // unlink against the new runner.
            o.Remove("unlinkedHandoverId");
            o.Remove("unlinkedUtc");
        });
    }

    /// <summary>Clear it, leaving a note of the unlinked handover.</summary>
    public static void Clear(string memberFolder, CloudProvider p, bool isOwner)
    {
        if (!CanAllocate(isOwner))
            throw new UnauthorizedAccessException("Only the company owner can unlink the company cloud.");
        CloudCompanyFile.Update(memberFolder, p, o =>
        {
            // The handover id is read before the runner keys are removed, so the note can still
            // name it.
            string? id = o["handoverId"]?.GetValue<string>();
            foreach (string k in new[] { "runnerDeviceId", "runnerName", "allocatedBy",
                                         "allocatedUtc", "handoverId" }) o.Remove(k);
            // When no handover was recorded this stores null, and TokenDecision then compares
            // times instead of ids.
            o["unlinkedHandoverId"] = id;
            o["unlinkedUtc"] = DateTime.UtcNow.ToString("o");
        });
    }

    public static CloudUnlinkNote? ReadUnlinkNote(string memberFolder)
    {
        try
        {
            JsonObject o = CloudCompanyFile.ReadObject(memberFolder);
            // While a runner is picked, any leftover unlink note is ignored.
            if (o["runnerDeviceId"] is not null) return null;
            if (!DateTime.TryParse(o["unlinkedUtc"]?.GetValue<string>(), null,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                  | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime at))
                return null;
            return new(o["unlinkedHandoverId"]?.GetValue<string>(),
                       DateTime.SpecifyKind(at, DateTimeKind.Utc));
        }
        catch { return null; }
    }
}

/// <summary>What is left in a member's cloud folder after its runner was unlinked.</summary>
public sealed record CloudUnlinkNote(string? HandoverId, DateTime UnlinkedUtc);

/// <summary>The handover a computer saved, and when it saved it.</summary>
public sealed record HandoverMarker(string? HandoverId, DateTime SavedUtc);

/*
 * Resolve chooses where a FloDrive VHDX container should be repaired by walking a fixed priority
 * chain of evidence and returning the first decision that applies. Protected state must be
 * readable and set to vhdx mode before any path is considered. After that, a single verified
 * original path wins, then the remembered path (protected preferred over local, and both must
 * agree), then a single discovered container, and first install only when no installation was
 * recorded. Clean normalises every candidate and rejects anything that is not a fully qualified
 * drive-letter .vhdx path outside the CompanyDrive.Current root.
 */
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

public sealed record FloDriveRepairLocationResult(
FloDriveRepairLocationDecision Decision,
string? Path,
bool RequiresExistingVhd,
string Detail)
{
/// <summary>
/// Four decisions allow proceeding, but ChooseFirstInstallLocation carries a null Path, so the
/// caller must supply the location in that case.
/// </summary>
public bool CanProceed => Decision is FloDriveRepairLocationDecision.UseRememberedPath
or FloDriveRepairLocationDecision.UseUniqueDiscoveredPath
or FloDriveRepairLocationDecision.ChooseFirstInstallLocation
or FloDriveRepairLocationDecision.UseVerifiedOriginalPath;
}

/// <summary>Destination selected from validated local, protected, and file-verified FloDrive evidence.</summary>
public static class FloDriveRepairLocation
{
public static FloDriveRepairLocationResult Resolve(
FloDriveRepairLocationInput input,
Func<string, bool>? fileExists = null)
{
// The existence check can be injected; without one, File.Exists is used.
fileExists ??= File.Exists;
string? localPath = Clean(input.LocalSettingPath);
string? protectedPath = Clean(input.ProtectedPath);

    // Readability is checked before the mode because the mode value is meaningless when protected
    // state could not be read.
    if (!input.ProtectedStateReadable)
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.ProtectedStateUnavailable, null, true,
            "Protected FloDrive state is unavailable. The existing FloDrive location could not be verified.");

    if (string.Equals(input.ProtectedMode, "subst", StringComparison.OrdinalIgnoreCase))
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.SubstModeActive, null, true,
            $"FloDrive is intentionally using its previous simple drive mode. Repair the existing {CompanyDrive.Current.Root} mapping there instead of creating a VHDX.");

    // Any mode other than subst or vhdx, including a null mode, stops here, since string.Equals
    // with null returns false.
    if (!string.Equals(input.ProtectedMode, "vhdx", StringComparison.OrdinalIgnoreCase))
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.ProtectedStateUnavailable, null, true,
            "The saved FloDrive mode is not recognised. No location was selected.");

    // An unreadable local setting is reported as ConflictingRememberedPaths rather than as
    // invalid.
    if (!input.LocalSettingReadable)
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.ConflictingRememberedPaths, null, true,
            "The saved FloDrive location could not be read safely. No location was selected.");

    // Duplicates collapse case-insensitively after cleaning, so "C:\x\a.vhdx" and " c:\X\A.VHDX "
    // count as one path and do not trigger the multiple-copies result.
    var verifiedOriginals = (input.VerifiedOriginalPaths ?? [])
        .Select(Clean)
        .Where(p => p is not null)
        .Cast<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    if (verifiedOriginals.Length > 1)
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.MultipleDiscoveredPaths, null, true,
            "Two copies match the original FloDrive. Support needs to check which copy to reconnect. No files were changed.");
    // A single verified original that is missing on disk does not stop resolution; it falls
    // through to the remembered-path rules.
    if (verifiedOriginals.Length == 1 && fileExists(verifiedOriginals[0]))
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.UseVerifiedOriginalPath, verifiedOriginals[0], true,
            $"Windows identified the original FloDrive at {verifiedOriginals[0]}. It will be reconnected there.");

    // Same ignores case and trailing backslashes, so only genuinely different paths conflict.
    if (localPath is not null && protectedPath is not null && !Same(localPath, protectedPath))
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.ConflictingRememberedPaths, null, true,
            "The saved FloDrive location conflicts with the protected machine location. No location was selected.");
    string? remembered = protectedPath ?? localPath;
    // A value that was supplied but rejected by Clean makes the result invalid; for example, a
    // local setting of "   " or "D:\flo.vhd" yields InvalidRememberedPath rather than being
    // silently ignored.
    if ((input.LocalSettingPath is not null && localPath is null) ||
        (input.ProtectedPath is not null && protectedPath is null))
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.InvalidRememberedPath, null, true,
            "The saved FloDrive location is invalid. No location was selected.");

    if (remembered is not null)
    {
        bool available;
        // A throwing existence check counts as unavailable instead of propagating.
        try { available = fileExists(remembered); }
        catch { available = false; }
        // The remembered path is returned even when unavailable, so the message and the caller can
        // still refer to it.
        return new FloDriveRepairLocationResult(
            available ? FloDriveRepairLocationDecision.UseRememberedPath : FloDriveRepairLocationDecision.RememberedPathUnavailable,
            remembered,
            true,
            available
                ? "The existing FloDrive container will be repaired in its remembered location."
                : $"The original FloDrive file is unavailable at {remembered}. Check that its storage disk is connected and unlocked. If the disk is already available, support needs to inspect the recovery details. Your saved location and files have been kept.");
    }

    string[] discovered = (input.DiscoveredExistingPaths ?? [])
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .Select(Clean)
        .Where(p => p is not null)
        .Cast<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    if (discovered.Length > 1)
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.MultipleDiscoveredPaths, null, true,
            "Multiple existing FloDrive containers were found. Choose a repair location explicitly instead of guessing.");
    // This runs after the multiple-match check but before the single-match case, so one discovered
    // path is not trusted when the recovery query did not finish.
    if (input.RecoveryQueryIncomplete)
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.ProtectedStateUnavailable, null, true,
            "Windows could not finish checking the existing storage. Support needs to inspect the recovery details. No new drive was created.");
    if (discovered.Length == 1)
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.UseUniqueDiscoveredPath, discovered[0], true,
            "One existing FloDrive container was found and will be repaired in place.");
    // A recorded installation blocks the first-install choice even though no container was found.
    if (input.LocalInstallationRecorded)
        return new FloDriveRepairLocationResult(
            FloDriveRepairLocationDecision.RememberedPathUnavailable, null, true,
            "This computer has a previous FloDrive installation record, but its container location is unavailable. No new container will be created.");
    // This is the only result with RequiresExistingVhd set to false.
    return new FloDriveRepairLocationResult(
        FloDriveRepairLocationDecision.ChooseFirstInstallLocation, null, false,
        "No previous FloDrive location was recorded or found. This is a first-install choice.");
}

/// <summary>
/// Examples: "D:\data\flo.vhdx" is kept; "\\srv\share\flo.vhdx" fails the drive-letter check;
/// "data\flo.vhdx" is not fully qualified; a .vhd file fails the extension check; a path whose root
/// equals the company drive root is rejected.
/// </summary>
static string? Clean(string? path)
{
    if (string.IsNullOrWhiteSpace(path)) return null;
    string trimmed = path.Trim();
    if (!Path.IsPathFullyQualified(trimmed) || trimmed.Length < 3 || !char.IsLetter(trimmed[0]) ||
        trimmed[1] != ':' || trimmed[2] != '\\' || !trimmed.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Path.GetPathRoot(trimmed)?.TrimEnd('\\'), CompanyDrive.Current.Root, StringComparison.OrdinalIgnoreCase))
        return null;
    // GetFullPath normalises segments such as "..", and a path it cannot process becomes null.
    try { return Path.GetFullPath(trimmed); }
    catch { return null; }
}
static bool Same(string left, string right) =>
    string.Equals(left.TrimEnd('\\'), right.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
}

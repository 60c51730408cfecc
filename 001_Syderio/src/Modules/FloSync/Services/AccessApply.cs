using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

// What "apply the access" means: the decisions only, with no side effects.
public static class AccessApply
{
	public const string SubPrefix = "sub-";
	public const string SubCreator = "access";

	// The last access state that was applied successfully.
	public const string LastAppliedFileName = "access-last-applied.json";

	// Removals that were decided but not carried out yet.
	public const string PendingFileName = "access-wipe-pending.json";

	public static bool IsSubId(string id) => id is not null && id.StartsWith(SubPrefix, StringComparison.Ordinal);

	// The roots a device should get, from its own store entry. Without an
	// entry it gets every company folder or nothing, as NoEntryGetsEverything
	// decides.
	public static IReadOnlyList<string> RootsOf(AccessRead read, string deviceId, IEnumerable<FloSyncFolder> company, Func<string, bool>? isServer = null)
	{
		if (HasEntry(read, deviceId))
		{
			return read.List.Roots(deviceId);
		}

		// No entry for this device: everything or nothing.
		if (NoEntryGetsEverything(read, deviceId, isServer))
		{
			return company.Select(c => c.RelativePath).ToList();
		}
		return Array.Empty<string>();
	}

	// The one rule for a device with nothing on disk: a Cloud device gets
	// everything; so does any device when the access store could not be read
	// or there is no way to tell whether it is a server; otherwise a server
	// gets everything and any other device gets nothing.
	public static bool NoEntryGetsEverything(AccessRead read, string deviceId, Func<string, bool>? isServer)
	{
		if (AccessTargets.IsCloud(deviceId))
		{
			return true;
		}
		if (read.Status is not AccessStatus.Ok || isServer is null)
		{
			return true;
		}
		try
		{
			return isServer(FloSyncAccess.NormalizeDevice(deviceId));
		}
		catch
		{
			// The membership could not be read right then: fail open.
			return true;
		}
	}

	// A device that has never been written to and gets nothing under
	// NoEntryGetsEverything.
	public static bool NoFoldersYet(AccessRead read, string deviceId, Func<string, bool>? isServer) =>
		AccessTargets.IsDevice(deviceId) && !HasEntry(read, deviceId) && !NoEntryGetsEverything(read, deviceId, isServer);

	public static bool HasEntry(AccessRead read, string deviceId) => read.Meta.ContainsKey(FloSyncAccess.NormalizeDevice(deviceId));

	// Which folders a chosen root list means for one device, by comparing
	// against the whole company list: `wanted` are the company folders covered
	// by a chosen root, `roots` are the chosen roots that contain another
	// company folder, sorted.
	public static (List<FloSyncFolder> Wanted, List<string> Roots) Split(IReadOnlyList<string> roots, IReadOnlyList<FloSyncFolder> company)
	{
		var wanted = company
			.Where(c => roots.Any(r => FloSyncAccess.Covers(r, c.RelativePath)))
			.ToList();

		var holders = roots
			.Where(r => company.Any(c => FloSyncAccess.StrictlyInside(c.RelativePath, r)))
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
			.ToList();

		return (wanted, holders);
	}

	// The stable id a subfolder gets: the prefix, a readable name part from
	// the last path segment, and the first ten hex digits of a SHA-256 over
	// the lower-cased canonical path, so the same path gives the same id
	// wherever it is computed.
	public static string SubId(string path)
	{
		var norm = FloSyncAccess.CanonPath(path);
		var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(norm.ToLowerInvariant()))).Substring(0, 10).ToLowerInvariant();

		// Only the final segment feeds the name part. The id never has to
		// mean anything, only to be computed the same everywhere.
		var tail = norm.Contains('\\') ? norm[(norm.LastIndexOf('\\') + 1)..] : norm;
		var sb = new StringBuilder();
		foreach (var ch in tail.Normalize(NormalizationForm.FormD))
		{
			// Plain lower-case ASCII letters and digits are kept.
			if ((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9'))
			{
				sb.Append(ch);
			}
			// Upper-case ASCII letters are lowered.
			else if (ch is >= 'A' and <= 'Z')
			{
				sb.Append(char.ToLowerInvariant(ch));
			}
			else if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
			{
				// An accent split off by the decomposition above is dropped,
				// not treated as a separator.
			}
			else if (sb.Length > 0 && sb[^1] != '-')
			{
				sb.Append('-');
			}
		}

		var name = sb.ToString().Trim('-');
		if (name.Length > 20)
		{
			name = name[..20].Trim('-');
		}
		if (name.Length == 0)
		{
			name = "f";
		}
		return SubPrefix + name + "-" + hash;
	}

	// The display name for a created subfolder: the last segment, and when
	// there are more segments above it they go in brackets with " - " between
	// them.
	public static string SubName(string path)
	{
		var parts = FloSyncAccess.CanonPath(path).Split('\\', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 0)
		{
			return "Folder";
		}
		var name = parts.Length == 1 ? parts[0] : parts[^1] + " (" + string.Join(" - ", parts[..^1]) + ")";
		// Long names are cut and marked with a trailing "~".
		if (name.Length > 60)
		{
			name = name[..59].TrimEnd([' ', '.']) + "~";
		}
		return name.Trim();
	}

	// The list a saved root set is checked against: the wanted folders, and
	// when there are subfolders, every takeover folder of the company list
	// that is not a device entry, not already wanted, and lies inside one of
	// the wanted subfolders, put in front of them.
	public static IReadOnlyList<FloSyncFolder> ValidationListFor(AccessWanted wanted, IEnumerable<FloSyncFolder> company)
	{
		var check = wanted.All.ToList();
		if (wanted.Subs.Count is 0)
		{
			return check;
		}
		var folders = new List<FloSyncFolder>();
		foreach (var f in company)
		{
			if (!f.Takeover
				|| f.IsDeviceEntry
				|| check.Any(m => string.Equals(m.Id, f.Id, StringComparison.Ordinal))
				|| !wanted.Subs.Any(s => FloSyncAccess.StrictlyInside(FloSyncAccess.CanonPath(f.RelativePath), FloSyncAccess.CanonPath(s.RelativePath))))
			{
				continue;
			}
			folders.Add(f);
		}
		return folders.Count is 0 ? check : folders.Concat(check).ToList();
	}

	// Every chosen folder taken away for one PC at once, with the entry's
	// metadata set to who removed it and when.
	public static AccessRead Emptied(AccessRead read, string deviceId, IEnumerable<FloSyncFolder> list, FloSyncRemovedPc pc)
	{
		var id = FloSyncAccess.NormalizeDevice(deviceId);
		var meta = new Dictionary<string, AccessMeta>(read.Meta, StringComparer.Ordinal) { [id] = new(pc.By, pc.RemovedUtc) };
		return read with { List = read.List.With(id, [], list), Meta = meta };
	}

	// A device that has never been written to gets an explicit list: every
	// company folder when NoEntryGetsEverything says so, otherwise none. A
	// device that already has an entry is left as it is.
	public static AccessRead ExpandSelf(AccessRead read, string selfId, IEnumerable<FloSyncFolder> company, bool? selfIsServer = null)
	{
		if (HasEntry(read, selfId))
		{
			return read;
		}
		var folders = company.ToList();
		Func<string, bool>? oracle = selfIsServer is null ? null : _ => selfIsServer.Value;
		var roots = NoEntryGetsEverything(read, selfId, oracle) ? folders.Select(c => c.RelativePath) : [];
		return read with { List = read.List.With(selfId, roots, folders) };
	}

	// How THIS PC's access changed since the last applied state. Both sides
	// are expanded the same way, so arriving at an implicit list is not itself
	// a change. AccessDiff.None when this PC has no entry, gets nothing
	// without one, and had no entry in the last applied state either.
	public static AccessDiff DiffForSelf(AccessRead lastApplied, AccessRead now, string selfId, IEnumerable<FloSyncFolder> company, bool? selfIsServer = null)
	{
		var folders = FloSyncFolders.CompanyFolders(company);
		var before = ExpandSelf(lastApplied ?? AccessRead.Missing, selfId, folders, selfIsServer);
		var after = ExpandSelf(now, selfId, folders, selfIsServer);
		if (!HasEntry(now, selfId)
			&& !NoEntryGetsEverything(now, selfId, selfIsServer is null ? null : _ => selfIsServer.Value)
			&& (lastApplied is null || !HasEntry(lastApplied, selfId)))
		{
			return AccessDiff.None;
		}
		return FloSyncAccess.DiffSafe(before, after).TryGetValue(FloSyncAccess.NormalizeDevice(selfId), out var diff) ? diff : AccessDiff.None;
	}
	
	// What should happen to one folder that just left this PC's access, and
	// WHETHER it should happen at all: the choice is made first, from what is
	// known, and only then is anything done with files. Every check here
	// fails toward doing nothing rather than toward deleting.
	public static AccessRemovalPlan DecideRemoval(
		string folderId,
		string relativePath,
		AccessWanted wanted,
		AccessDiff diff,
		bool isServer,
		bool mayRemove,
		IEnumerable<FloSyncFolder>? removed = null,
		bool stopped = false)
	{
		const AccessRemoval None = AccessRemoval.None, Recycle = AccessRemoval.Recycle, Wipe = AccessRemoval.Wipe, Stop = AccessRemoval.Stop, ConfigOnly = AccessRemoval.ConfigOnly;
		var wipeFolders = Array.Empty<string>();

		if (!mayRemove)
		{
			return new(folderId, relativePath, None, wipeFolders, "the access file or the folder list cannot be believed right now");
		}
		// If this path is still covered by another wanted folder, only the
		// configuration changes.
		if (wanted.All.FirstOrDefault(w => !string.Equals(w.Id, folderId, StringComparison.Ordinal) && FloSyncAccess.Covers(w.RelativePath, relativePath)) is { } kept)
		{
			return new(folderId, relativePath, ConfigOnly, wipeFolders, "covered by " + kept.RelativePath);
		}

		// A tombstone means the folder was removed for everyone: the server
		// recycles it, any other device wipes it.
		if (RemovedCovering(removed, folderId, relativePath) is { } row)
		{
			var wipes = wanted.All
				.Where(w => FloSyncAccess.StrictlyInside(relativePath, w.RelativePath))
				.Select(w => w.RelativePath)
				.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
				.ToList();
			return isServer
				? new(folderId, relativePath, Recycle, wipes, "removed for everyone (" + row.Name + ")")
				: new(folderId, relativePath, Wipe, wipes, "removed for everyone (" + row.Name + ")");
		}
		
		if (stopped)
		{
			return new(folderId, relativePath, Stop, wipeFolders, "stopped syncing, the files stay");
		}
		if (isServer)
		{
			return new(folderId, relativePath, ConfigOnly, wipeFolders, "nobody gets this folder separately any more, the server only stops sharing it separately");
		}
		if (!diff.Removed.Any(r => FloSyncAccess.Covers(r, relativePath))
			&& !diff.Trimmed.Any(t => FloSyncAccess.Covers(t.Path, relativePath)))
		{
			return new(folderId, relativePath, None, wipeFolders, "no access change since the last applied one takes it away");
		}
		var taken = wanted.All
			.Where(w => FloSyncAccess.StrictlyInside(relativePath, w.RelativePath))
			.Select(w => w.RelativePath)
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
			.ToList();
		return new(folderId, relativePath, Wipe, taken, "access taken away");
	}

	// Whether a tombstone may be forgotten: never before RemovedMinAge,
	// always after RemovedMaxAge, and in between only when no device still
	// holds the folder and, if there are servers, at least one of them has
	// reported what it holds.
	public static bool MayForgetRemoved(
		FloSyncFolder tomb,
		IReadOnlyDictionary<string, IReadOnlySet<string>> holds,
		IReadOnlyCollection<string> serverIds,
		DateTime nowUtc)
	{
		var age = nowUtc - (tomb.RemovedUtc ?? DateTime.UnixEpoch);
		if (age < RemovedMinAge)
		{
			return false;
		}
		if (age >= RemovedMaxAge)
		{
			return true;
		}
		if (holds.Any(kv => kv.Value.Contains(tomb.Id)))
		{
			return false;
		}
		if (serverIds.Count > 0 && !serverIds.Any(sId => holds.ContainsKey(FloSyncAccess.NormalizeDevice(sId))))
		{
			return false;
		}
		return true;
	}

	// The first tombstone with the same folder id or covering the path.
	public static FloSyncFolder? RemovedCovering(
		IEnumerable<FloSyncFolder>? removed, string folderId, string relativePath) => removed?.FirstOrDefault(t =>
			string.Equals(t.Id, folderId, StringComparison.Ordinal)
			|| FloSyncAccess.Covers(t.RelativePath, relativePath));
	
	// The full path Syncthing reports a folder at as a FloSync-relative path,
	// or null when it does not lie below the root.
	public static string? RelativeFromConfigPath(string root, string configPath, IEnumerable<FloSyncFolder>? list = null)
	{
		if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(configPath))
		{
			return null;
		}
		var prefix = root.Trim().TrimEnd('\\');
		var full = configPath.Trim().Replace('/', '\\').TrimEnd('\\');
		return !full.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase)
			? null
			: FloSyncFolders.NormalizeRelativePath(full[(prefix.Length + 1)..], out _, list);
	}
	
	// Lines for a root's .stignore that keep the marker and versions folders
	// of every chosen subfolder below it out of the root.
	public static IReadOnlyList<string> NestedIgnoreLines(string entryPath, IEnumerable<FloSyncFolder> subs)
	{
		var entry = FloSyncAccess.CanonPath(entryPath);
		var lines = new List<string>();
		foreach (var s in subs.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase))
		{
			if (!FloSyncAccess.StrictlyInside(entry, s.RelativePath))
			{
				continue;
			}
			var rel = s.RelativePath[(entry.Length + 1)..].Replace('\\', '/');
			// Paths holding pattern characters are skipped rather than escaped.
			if (rel.IndexOfAny(['*', '?', '[', ']', '{', '}']) >= 0)
			{
				continue;
			}
			lines.Add("/" + rel + "/.stfolder");
			lines.Add("/" + rel + "/.stversions");
		}
		return lines;
	}

	// How long a tombstone is kept at least and at most, used by
	// MayForgetRemoved.
	public static readonly TimeSpan RemovedMinAge = TimeSpan.FromMinutes(10);
	public static readonly TimeSpan RemovedMaxAge = TimeSpan.FromDays(30);
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services {
// The access history: who granted, changed or took away access to folders, changed computers
// or the server's deleted items, as append-only JSON lines in a folder next to the company
// registry folder. One file per computer and person, capped reads, bad lines skipped.
public static class FloSyncHistory {
	public const string FolderName = "access-history";
	public const string Extension = ".jsonl";
	public const int Version = 1;
	// The target of a change made for everyone.
	public const string EveryoneTarget = "ALL";
	// The target of a change made on the server's FloDrive Deleted Items.
	public const string ServerTarget = "SERVER";
	/// <summary>
	/// Longer lines are treated as bad on read and skipped.
	/// </summary>
	public const int MaxLineChars = 64 * 1024;
	/// <summary>
	/// Only the last 16 MiB (16 × 1024 × 1024 bytes) of each file is read, so older entries in a
	/// very large file never show.
	/// </summary>
	public const long MaxReadBytesPerFile = 16L * 1024 * 1024;
	public const int MaxListItems = 1000;
	/// <summary>
	/// Every stored string is cut to 400 characters after control characters are removed, which
	/// keeps each line well below MaxLineChars.
	/// </summary>
	const int MaxText = 400;

	// The "access-history" folder sits next to the company registry folder.
	public static string FolderFor(FloSyncSite site) {
		if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder)) return null;
		// The trailing backslash is trimmed first so that GetDirectoryName returns the registry
		// folder's parent, not the registry folder itself.
		string parent = Path.GetDirectoryName(site.RegistryFolder.TrimEnd('\\'));
		return parent == null ? null : Path.Combine(parent, FolderName);
	}

	// The one file name a computer and person write: "<machine>__<user>.jsonl".
	public static string FileNameFor(string machine, string user) {
		return Safe(machine) + "__" + Safe(user) + Extension;
	}

	static string Safe(string x) {
		var bad = Path.GetInvalidFileNameChars();
		// Invalid file name and control characters become '_', and leading or trailing spaces and
		// dots are trimmed; null or blank input becomes "unknown".
		string s = new string((x ?? "").Trim().Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
		if (s.Length == 0) s = "unknown";
		// Names are capped at 64 characters, so two long machine or user names sharing a
		// 64-character prefix write to the same file.
		return s.Length <= 64 ? s : s.Substring(0, 64);
	}

	// True only for a file this app would write in that folder: "<machine>__<user>.jsonl",
	// directly inside the folder.
	public static bool IsAllowedFile(string file, string folder) {
		if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(folder)) return false;
		try {
			string n = Path.GetFileName(file);
			// A bare ".jsonl" with no base name is refused.
			if (!n.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) || n.Length <= Extension.Length) return false;
			string baseName = n.Substring(0, n.Length - Extension.Length);
			int i = baseName.IndexOf("__", StringComparison.Ordinal);
			// The "__" must have at least one character before and after it, so "__x" and "x__"
			// are refused.
			if (i <= 0 || i + 2 >= baseName.Length) return false;
			if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
			// Comparing the resolved path with folder + file name refuses anything reached through
			// "..", a subfolder or a different folder.
			string full = Path.GetFullPath(file);
			string inside = Path.Combine(Path.GetFullPath(folder), n);
			return string.Equals(full, inside, StringComparison.OrdinalIgnoreCase);
		} catch {
			return false;
		}
	}

	// A change to the folders of one target: what was added and what was removed or trimmed.
	public static FloSyncHistoryEntry ForAccess(FloSyncActor by, DateTime nowUtc, string target, string targetName, AccessDiff diff) {
		// A diff with no change writes no entry; callers must handle null.
		if (diff.IsEmpty) return null;
		// A trimmed folder is logged as removed together with the subfolders still kept, for
		// example "Sales (all of it except Sales\2024)".
		var removed = diff.Removed.Concat(diff.Trimmed.Select(t => t.Path + " (all of it except " + string.Join(", ", t.Keep) + ")")).ToList();
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), "access", by, FloSyncAccess.NormalizeDevice(target), Clip(targetName),
			Cap(diff.Added), Cap(removed), "", "", "");
	}

	// One entry per changed target whose folders really changed between before and after.
	public static List<FloSyncHistoryEntry> ForAccessSave(FloSyncActor by, DateTime nowUtc, AccessRead before, AccessRead after, IEnumerable<string> changedTargets, IReadOnlyList<FloSyncFolder> company, Func<string, string> nameOf = null) {
		var list = new List<FloSyncHistoryEntry>();
		// Targets are normalised before the Distinct, so two spellings of one target give a single
		// entry.
		foreach (string target in changedTargets.Select(FloSyncAccess.NormalizeDevice).Distinct(StringComparer.Ordinal)) {
			var diff = FloSyncAccess.DiffRoots(AccessApply.RootsOf(before, target, company), AccessApply.RootsOf(after, target, company));
			// A failing or empty name lookup falls back to the cloud's display name, then to the
			// first 7 characters of the id.
			string name; try { name = nameOf?.Invoke(target) ?? ""; } catch { name = ""; }
			if (string.IsNullOrWhiteSpace(name)) name = (AccessTargets.ProviderOf(target) is CloudProvider p ? CloudProviderInfo.DisplayName(p) : null) ?? ShortId(target);
			var e = ForAccess(by, nowUtc, target, name, diff);
			// Targets whose roots did not really change are dropped here because ForAccess returns
			// null.
			if (e != null) list.Add(e);
		}
		return list;
	}

	// A folder added or removed for everyone.
	public static FloSyncHistoryEntry ForFolder(string kind, FloSyncActor by, DateTime nowUtc, FloSyncFolder folder, string detail = "") {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), kind, by, EveryoneTarget, "Everyone",
			Array.Empty<string>(), Array.Empty<string>(), Clip(folder.Name), Clip(folder.RelativePath), Clip(detail));
	}

	// The server set to keep only placeholders or every file of a folder.
	public static FloSyncHistoryEntry ForServerCopy(FloSyncActor by, DateTime nowUtc, FloSyncFolder folder, bool placeholdersOnly, string serverId, string serverName) {
		// A blank server id is logged under ServerTarget so ForTarget with isServer still finds
		// it.
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), "server-copy", by, string.IsNullOrWhiteSpace(serverId) ? ServerTarget : FloSyncAccess.NormalizeDevice(serverId), Clip(serverName),
			Array.Empty<string>(), Array.Empty<string>(), Clip(folder.Name), Clip(folder.RelativePath), placeholdersOnly ? "placeholders" : "full");
	}

	// A computer renamed: the old name as the target name, the new one as the detail.
	public static FloSyncHistoryEntry ForRename(FloSyncActor by, DateTime nowUtc, string deviceId, string oldName, string newName) {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), "rename", by, FloSyncAccess.NormalizeDevice(deviceId), Clip(oldName),
			Array.Empty<string>(), Array.Empty<string>(), "", "", Clip(newName ?? ""));
	}

	// Syncing of some folders stopped, or started again, on a computer or for everyone.
	public static FloSyncHistoryEntry ForStop(FloSyncActor by, DateTime nowUtc, string targetId, string name, IEnumerable<string> paths, bool again) {
		var set = Cap(paths);
		// Restarted paths go in Added and stopped paths in Removed; What reads them from those
		// same lists.
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), again ? "syncing-again" : "stopped-on", by,
			targetId == EveryoneTarget ? EveryoneTarget : FloSyncAccess.NormalizeDevice(targetId), Clip(name),
			again ? set : Array.Empty<string>(), again ? Array.Empty<string>() : set, "", "", "");
	}

	// A change to a company cloud; the detail is "<action>" or "<action>:<who>".
	public static FloSyncHistoryEntry ForCloud(FloSyncActor by, DateTime nowUtc, CloudProvider provider, string detail) {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), "cloud", by, AccessTargets.ForProvider(provider), Clip(CloudProviderInfo.DisplayName(provider)),
			Array.Empty<string>(), Array.Empty<string>(), "", "", Clip(detail));
	}

	// A change on the server's FloDrive Deleted Items; the detail is "days|who".
	public static FloSyncHistoryEntry ForDeletedBox(string kind, FloSyncActor by, DateTime nowUtc, string name, string path, int days, string who) {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), kind, by, ServerTarget, "Server",
			Array.Empty<string>(), Array.Empty<string>(), Clip(name), Clip(path), Clip(days.ToString(CultureInfo.InvariantCulture) + "|" + who));
	}

	// The copy of a folder deleted in a cloud. The detail is "nobin" for a network storage,
	// which has no bin, and "bin" otherwise.
	public static FloSyncHistoryEntry ForCloudCopyDeleted(FloSyncActor by, DateTime nowUtc, CloudProvider provider, string name, string path) {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), "cloud-deleted", by, AccessTargets.ForProvider(provider), Clip(CloudProviderInfo.DisplayName(provider)),
			Array.Empty<string>(), Array.Empty<string>(), Clip(name), Clip(path), provider == CloudProvider.Nas ? "nobin" : "bin");
	}

	// A computer removed from the network, or put back into it.
	public static FloSyncHistoryEntry ForPcRemoved(FloSyncActor by, DateTime nowUtc, string deviceId, string name, bool back) {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), back ? "pc-back" : "pc-removed", by, FloSyncAccess.NormalizeDevice(deviceId), Clip(name),
			Array.Empty<string>(), Array.Empty<string>(), "", "", "");
	}

	// A stale computer's old copy of a folder cleared. detail is "toBin|held|kept|problem":
	// files moved to the Recycle Bin, files moved to the Removed copies, files kept, and why
	// it stopped part-way ("" for a clean finish).
	public static FloSyncHistoryEntry ForStaleCopy(FloSyncActor by, DateTime nowUtc, string deviceId, string machineName, string folderName, string folderPath, int toBin, int held, int kept, string problem) {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), "stale-copy-removed", by, FloSyncAccess.NormalizeDevice(deviceId), Clip(machineName),
			Array.Empty<string>(), Array.Empty<string>(), Clip(folderName), Clip(folderPath),
			Clip(toBin.ToString(CultureInfo.InvariantCulture) + "|" + held.ToString(CultureInfo.InvariantCulture) + "|" + kept.ToString(CultureInfo.InvariantCulture) + "|" + problem));
	}

	// The outcome of removing a Resilio share on a computer. detail is "state|askedBy|message".
	public static FloSyncHistoryEntry ForResilioShare(FloSyncActor by, DateTime nowUtc, string deviceId, string machineName, string share, string state, string askedBy, string message) {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), "resilio-share-removed", by, FloSyncAccess.NormalizeDevice(deviceId), Clip(machineName),
			Array.Empty<string>(), Array.Empty<string>(), Clip(share), Clip(share), Clip(state + "|" + (askedBy ?? "").Replace("|", "/") + "|" + message));
	}

	// A computer set to always keep all files, or no longer.
	public static FloSyncHistoryEntry ForKeepAll(FloSyncActor by, DateTime nowUtc, string deviceId, string name, bool on) {
		return new FloSyncHistoryEntry(nowUtc.ToUniversalTime(), "keep-all", by, FloSyncAccess.NormalizeDevice(deviceId), Clip(name),
			Array.Empty<string>(), Array.Empty<string>(), "", "", on ? "on" : "off");
	}

	static IReadOnlyList<string> Cap(IEnumerable<string> items) {
		// Empty strings left after Clip are dropped before the 1000-item cap is applied.
		return items.Select(Clip).Where(s => s.Length > 0).Take(MaxListItems).ToList();
	}

	static string Clip(string s) {
		// Control characters, including newlines, are removed so that a value can never break a
		// JSON line apart.
		string t = new((s ?? "").Where(c => !char.IsControl(c)).ToArray());
		t = t.Trim();
		return t.Length <= MaxText ? t : t.Substring(0, MaxText);
	}

	static string ShortId(string id) => id.Length <= 7 ? id : id.Substring(0, 7);

	// One line of the file: compact, the date in the invariant culture.
	public static string Serialize(FloSyncHistoryEntry e) {
		var o = new JsonObject {
			["v"] = Version,
			["utc"] = e.WhenUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
			["kind"] = e.Kind,
			["byName"] = e.By.PersonName,
			["byLogin"] = e.By.Login,
			["byUserId"] = e.By.UserId,
			["windowsUser"] = e.By.WindowsUser,
			["machine"] = e.By.Machine,
			["deviceId"] = e.By.DeviceId,
			["fromServer"] = e.By.FromServer,
			["target"] = e.Target,
			["targetName"] = e.TargetName,
			["added"] = new JsonArray(e.Added.Select(a => (JsonNode)JsonValue.Create(a)).ToArray()),
			["removed"] = new JsonArray(e.Removed.Select(a => (JsonNode)JsonValue.Create(a)).ToArray()),
			["folder"] = e.FolderName,
			["path"] = e.FolderPath,
			["detail"] = e.Detail
		};
		// Indentation must stay off: the file has one JSON object per line and is split on '\n'
		// when read.
		var opts = new JsonSerializerOptions { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
		string line = o.ToJsonString(opts);
		var addedArr = (JsonArray)o["added"];
		var removedArr = (JsonArray)o["removed"];
		// Items are dropped from the end of the longer list until the line fits within
		// MaxLineChars, so it is still read back.
		while (line.Length > MaxLineChars && (addedArr.Count > 0 || removedArr.Count > 0)) {
			var arr = addedArr.Count >= removedArr.Count ? addedArr : removedArr;
			int excess = line.Length - MaxLineChars;
			while (excess > 0 && arr.Count > 0) {
				var last = arr[arr.Count - 1];
				excess -= (last == null ? 4 : last.ToJsonString(opts).Length) + 1;
				arr.RemoveAt(arr.Count - 1);
			}
			line = o.ToJsonString(opts);
		}
		return line;
	}

	// One line back. A bad line is not an entry (the caller skips it).
	public static FloSyncHistoryEntry Parse(string line) {
		try {
			if (string.IsNullOrWhiteSpace(line) || line.Length > MaxLineChars) return null;
			if (JsonNode.Parse(line) is not JsonObject o) return null;
			// A missing, non-integer or below-1 version makes the line bad; higher versions are
			// still read.
			if (o["v"] is not JsonValue v || !v.TryGetValue<int>(out int ver) || ver < 1) return null;
			// Times without an offset are taken as UTC, and all times are converted to UTC.
			if (!DateTime.TryParse(Str(o["utc"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime when)) return null;
			string kind = Str(o["kind"]);
			if (kind.Length == 0) return null;
			// Only a JSON true counts; a missing or non-boolean value means false.
			bool fromServer = o["fromServer"] is JsonValue fv && fv.TryGetValue<bool>(out bool fs) && fs;
			var by = new FloSyncActor(Str(o["byName"]), Str(o["byLogin"]), Str(o["byUserId"]), Str(o["windowsUser"]),
				Str(o["machine"]), Str(o["deviceId"]), fromServer);
			return new FloSyncHistoryEntry(DateTime.SpecifyKind(when, DateTimeKind.Utc),
				kind, by, Str(o["target"]).ToUpperInvariant(), Str(o["targetName"]),
				Strings(o["added"]), Strings(o["removed"]), Str(o["folder"]), Str(o["path"]), Str(o["detail"]));
		} catch {
			return null;
		}
	}

	static string Str(JsonNode n) {
		try {
			// Values read back are clipped again, so a hand-edited file cannot bring in longer or
			// control-character text.
			return n is JsonValue v && v.TryGetValue<string>(out string s) && s != null ? Clip(s) : "";
		} catch {
			return "";
		}
	}

	static IReadOnlyList<string> Strings(JsonNode n) {
		if (n is not JsonArray a) return Array.Empty<string>();
		var list = new List<string>();
		foreach (var item in a) {
			if (list.Count >= MaxListItems) break;
			string s = Str(item);
			if (s.Length > 0) list.Add(s);
		}
		return list;
	}

	// One folder's log: the newest entries, newest first (ties broken by file and line).
	// Each file is read at most the last MaxReadBytesPerFile, never the whole of it.
	public static List<FloSyncHistoryEntry> ReadAll(string folder, int max = 2000) {
		var hits = new List<(FloSyncHistoryEntry e, string file, int n)>();
		try {
			if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new List<FloSyncHistoryEntry>();
			// The "*.jsonl" pattern is only a first filter; IsAllowedFile makes the real check.
			foreach (var file in Directory.EnumerateFiles(folder, "*" + Extension)) {
				if (!IsAllowedFile(file, folder)) continue;
				string text;
				// A file that cannot be opened or read is skipped, and the other files are still
				// read.
				try { text = ReadTail(file); } catch { continue; }
				int n = 0;
				foreach (var line in text.Split('\n')) {
					n++;
					var e = Parse(line.TrimEnd('\r'));
					if (e != null) hits.Add((e, Path.GetFileName(file), n));
				}
			}
		} catch {
		}
		// Within the same timestamp, later lines come first, so the newest writes of one file
		// lead; files are ordered by name, ignoring case.
		return hits.OrderByDescending(t => t.e.WhenUtc).ThenBy(t => t.file, StringComparer.OrdinalIgnoreCase).ThenByDescending(t => t.n)
			.Take(Math.Max(0, max)).Select(t => t.e).ToList();
	}

	// Up to the last MaxReadBytesPerFile of the file, read with full sharing. When the read
	// starts inside a line, that partial first line is dropped.
	static string ReadTail(string file) {
		// Shared for read, write and delete so that a writer that is appending, or something
		// deleting the file, is not blocked.
		using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		long start = Math.Max(0, fs.Length - MaxReadBytesPerFile);
		fs.Seek(start, SeekOrigin.Begin);
		// A BOM is honoured only when the read starts at byte 0; a mid-file start is decoded as
		// UTF-8.
		using var sr = new StreamReader(fs, new System.Text.UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
		string text = sr.ReadToEnd();
		// When the read starts part-way into the file, everything up to the first '\n' is dropped,
		// since it may be a partial line or a split UTF-8 character. With no '\n' at all, nothing
		// is kept.
		if (start > 0) { int i = text.IndexOf('\n'); text = i < 0 ? "" : text.Substring(i + 1); }
		return text;
	}

	// The entries for one target; for the server also its server copies and the entries
	// made on the server itself.
	public static List<FloSyncHistoryEntry> ForTarget(IEnumerable<FloSyncHistoryEntry> entries, string targetId, bool isServer = false) {
		string id = FloSyncAccess.NormalizeDevice(targetId);
		// An empty normalised id matches nothing by target; only the server rules below can still
		// match.
		return entries.Where(e => (id.Length > 0 && string.Equals(e.Target, id, StringComparison.Ordinal)) ||
			(isServer && (e.Kind == "server-copy" || string.Equals(e.Target, ServerTarget, StringComparison.Ordinal)))).ToList();
	}

	// One line of the list: when, who, what. "withTarget" names the target the change was on.
	public static string Line(FloSyncHistoryEntry e, bool withTarget, DateTime nowUtc) {
		return When(e.WhenUtc, nowUtc) + ", " + Who(e.By) + " " + What(e, withTarget);
	}

	// "1 Jun 14:02" if it happened this year, with the year if it did not.
	public static string When(DateTime utc, DateTime nowUtc) {
		// Stored times are treated as UTC whatever their Kind, then shown in local time.
		var at = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
		var now = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime();
		// The invariant culture gives English month names whatever the machine's culture is.
		return at.ToString(at.Year == now.Year ? "d MMM HH:mm" : "d MMM yyyy HH:mm", CultureInfo.InvariantCulture);
	}

	public static string Who(FloSyncActor a) {
		// The name falls back from person name to login to Windows user to "Someone".
		string person = a.PersonName.Length > 0 ? a.PersonName : a.Login.Length > 0 ? a.Login : a.WindowsUser.Length > 0 ? a.WindowsUser : "Someone";
		if (a.FromServer) return person + " (on the server)";
		return a.Machine.Length > 0 ? person + " (" + a.Machine + ")" : person;
	}

	// Who made the change in full (login, Windows user, machine and device) and the local
	// time to the second.
	public static string Details(FloSyncHistoryEntry e) {
		var a = e.By;
		var parts = new List<string>();
		if (a.PersonName.Length > 0) parts.Add(a.PersonName);
		if (a.Login.Length > 0) parts.Add("login " + a.Login);
		else if (a.UserId.Length > 0) parts.Add("user id " + a.UserId);
		if (a.WindowsUser.Length > 0) parts.Add("Windows user " + a.WindowsUser);
		string on = a.FromServer ? "the server" + (a.Machine.Length > 0 ? " " + a.Machine : "") : a.Machine;
		// Only the first 7 characters of the device id are shown.
		if (a.DeviceId.Length > 0) on += " (device " + ShortId(a.DeviceId) + ")";
		if (on.Trim().Length > 0) parts.Add("on " + on.Trim());
		string when = DateTime.SpecifyKind(e.WhenUtc, DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
		return string.Join(", ", parts) + ". " + when + ".";
	}

	static string Quote(string s) => "“" + s + "”";

	// What a "cloud" entry did: the detail is "<action>" or "<action>:<who>".
	static string CloudWhat(string detail, string cloud) {
		// Only the first ':' splits, so a ':' inside who stays part of who.
		int i = detail.IndexOf(':');
		string d = i < 0 ? detail : detail.Substring(0, i);
		string who = i < 0 ? "" : detail.Substring(i + 1);
		switch (d) {
		case "connected":
			return "connected the company " + cloud + (who.Length > 0 ? ", synced by " + who : "");
		case "runner":
			return "chose " + (who.Length > 0 ? who : "another computer") + " to sync the company " + cloud;
		case "unlinked":
			return "unlinked the company " + cloud;
		case "unlinked-pc":
			return "unlinked " + (who.Length > 0 ? who : "a computer") + " from " + cloud;
		default:
			return "changed " + cloud;
		}
	}

	// The "days|who" detail of the Deleted Items entries.
	static (int days, string who) BoxDetail(string detail) {
		string s = detail ?? "";
		int i = s.IndexOf('|');
		// With no '|', the whole detail is taken as days and who is empty; a days value that does
		// not parse gives 0.
		string b = i < 0 ? s : s.Substring(0, i), w = i < 0 ? "" : s.Substring(i + 1);
		return (int.TryParse(b, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0, w.Trim());
	}

	static string Folders(IReadOnlyList<string> items) {
		if (items.Count == 0) return "";
		if (items.Count == 1) return items[0];
		var shown = items.Take(3).ToList();
		// Shows three items and a count of the rest, for example 5 items give "a, b, c and 2
		// more".
		string more = items.Count > 3 ? " and " + (items.Count - 3).ToString() + " more" : "";
		if (items.Count > 3) return string.Join(", ", shown) + more;
		// Two or three items: "a and b" or "a, b and c".
		return string.Join(", ", shown.Take(shown.Count - 1)) + " and " + shown[shown.Count - 1];
	}

	// What was done, naming the target when withTarget.
	public static string What(FloSyncHistoryEntry e, bool withTarget) {
		string target = e.TargetName.Length > 0 ? e.TargetName : e.Target;
		// The path is added in brackets only when it differs from the name, ignoring case; with no
		// name, the path alone is quoted.
		string folder = e.FolderName.Length > 0 ? Quote(e.FolderName) + (e.FolderPath.Length > 0 && !string.Equals(e.FolderPath, e.FolderName, StringComparison.OrdinalIgnoreCase) ? " (" + e.FolderPath + ")" : "") : Quote(e.FolderPath);
		switch (e.Kind) {
		case "access":
			var parts = new List<string>();
			if (e.Added.Count > 0) parts.Add("added " + Folders(e.Added));
			if (e.Removed.Count > 0) parts.Add("took away " + Folders(e.Removed));
			// An access entry normally has at least one list filled, since empty diffs are never
			// logged; the fallback text covers a hand-edited line.
			string change = parts.Count == 0 ? "changed the folders" : string.Join(" and ", parts);
			return withTarget ? "changed the folders of " + target + ": " + change : change;
		case "folder-added":
			return "added the folder " + folder + (e.Detail.Length > 0 ? " for " + e.Detail : "");
		case "folder-removed":
			return "removed the folder " + folder + " for everyone";
		case "server-copy": {
			// Any detail other than "placeholders", including a missing one, reads as every file.
			string kept = e.Detail == "placeholders" ? "only placeholders of " : "every file of ";
			return "set the server to keep " + kept + folder;
		}
		case "rename":
			return e.Detail.Length > 0 ? (withTarget ? "renamed " + target + " to " + e.Detail : "renamed it to " + e.Detail) : (withTarget ? "cleared the name of " + target : "cleared the name");
		case "keep-all":
			// Any detail other than "on" reads as turned off.
			return e.Detail == "on" ? (withTarget ? "set " + target + " to always keep all files" : "set it to always keep all files") : (withTarget ? "stopped " + target + " always keeping all files" : "stopped it always keeping all files");
		case "moved-to-flosync":
			return "moved " + folder + " from Resilio to FloSync";
		case "given-back":
			return "gave " + folder + " back to Resilio";
		case "deleted-for-everyone":
			return "deleted the folder " + folder + " for everyone";
		case "stopped-syncing":
			return "stopped syncing the folder " + folder + " for everyone (every computer keeps its files)";
		case "stopped-on":
			return "stopped syncing " + Folders(e.Removed) + (withTarget ? " on " + target : "") + " (the files stay there)";
		case "syncing-again":
			return "started syncing " + Folders(e.Added) + (withTarget ? " on " + target : "") + " again";
		case "pc-removed":
			return (withTarget ? "removed " + target : "removed it") + " from the network (its FloSync folders are removed from it)";
		case "pc-back":
			return (withTarget ? "added " + target : "added it") + " back to the network";
		case "cloud":
			return CloudWhat(e.Detail, target);
		case "cleared":
			return "cleared " + folder + " from every computer's list (it was on no computer any more)";
		case "boxed": {
			var (days, who) = BoxDetail(e.Detail);
			// A days value of 0 or one that does not parse leaves out the "deleted for good" part.
			return "moved " + folder + " into the server's FloDrive Deleted Items" + (who.Length > 0 ? " (deleted by " + who + ")" : "") + (days > 0 ? ", it is deleted for good after " + days.ToString() + " days" : "");
		}
		case "deleted-keep-days":
			{ var (days, who) = BoxDetail(e.Detail); return "set the server's FloDrive Deleted Items to keep deleted folders " + days.ToString() + " days"; }
		case "restore-asked":
			return "asked the server to restore " + folder + " from its FloDrive Deleted Items";
		case "restored":
			return "restored " + folder + " from the server's FloDrive Deleted Items" + (BoxDetail(e.Detail).who.Length > 0 ? " (asked by " + BoxDetail(e.Detail).who + ")" : "") + ", for the server only";
		case "purged": {
			int days = BoxDetail(e.Detail).days;
			return "deleted " + folder + " for good from the server's FloDrive Deleted Items" + (days > 0 ? " (it was kept " + days.ToString() + " days)" : "");
		}
		case "cloud-deleted":
			return "deleted the copy of " + folder + " in " + target + (e.Detail == "nobin" ? " (a network storage has no bin)" : " (it is in " + target + "'s own bin)");
		case "stale-copy-removed": {
			// "toBin|held|kept|problem" (FloSyncHistory.ForStaleCopy).
			string[] p = (e.Detail ?? "").Split('|', 4);
			// A missing or non-numeric count reads as 0 and is left out of the sentence.
			int N(int n) => p.Length > n && int.TryParse(p[n], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) ? x : 0;
			int toBin = N(0), held = N(1), kept = N(2);
			string lost = p.Length > 3 ? p[3].Trim() : "";
			var bits = new List<string>();
			if (toBin > 0) bits.Add((toBin == 1 ? "1 file" : toBin.ToString() + " files") + " to the Recycle Bin");
			if (held > 0) bits.Add((held == 1 ? "1 file" : held.ToString() + " files") + " to Syderio's Removed copies");
			// For one file this reads "1 kept", otherwise "<n> kept"; it appears only when kept is
			// above 0.
			if (kept > 0) bits.Add((kept == 1 ? "1 kept" : "") + (kept > 1 ? kept.ToString() + " kept" : "") + " (only on that computer or not the same as the server's copy)");
			return "cleared the old copy of " + folder + (withTarget ? " on " + target : "") + " (it was not given the folder)" + (bits.Count > 0 ? ": " + string.Join(", ", bits) : "") + (lost.Length > 0 ? ". Stopped: " + lost : "");
		}
		case "resilio-share-removed": {
			// "state|askedBy|message" (FloSyncHistory.ForResilioShare).
			string[] p = (e.Detail ?? "").Split('|', 3);
			string outcome = p.Length > 0 ? p[0] : "", who = p.Length > 1 ? p[1].Trim() : "", detail = p.Length > 2 ? p[2].Trim() : "";
			string off = withTarget ? " from " + target : "";
			string asked = who.Length > 0 ? " (asked by " + who + ")" : "";
			switch (outcome) {
			case "removed":
				return "removed the Resilio share " + Quote(e.FolderName) + off + asked + ": the folder is in the Recycle Bin or Syderio's Removed copies, nothing was deleted for good";
			case "kept":
				return "kept the Resilio share " + Quote(e.FolderName) + (withTarget ? " on " + target : "") + asked + (detail.Length > 0 ? ": " + detail : "");
			case "refused":
				return "refused to remove the Resilio share " + Quote(e.FolderName) + (withTarget ? " on " + target : "") + asked + (detail.Length > 0 ? ": " + detail : "");
			// Any state other than removed, kept or refused is shown as a problem.
			default:
				return "had a problem removing the Resilio share " + Quote(e.FolderName) + off + asked + (detail.Length > 0 ? ": " + detail : "");
			}
		}
		default:
			// Kinds this version does not know still show up as a general line and are not
			// dropped.
			return "made a change";
		}
	}
}
}

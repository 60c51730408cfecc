using System;
using System.Collections.Generic;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>One registry file this PC retired.</summary>
public sealed record RetiredIdentityFile(string Path, string DeviceId);

/// <summary>
/// The re-keying bug, visible: if an app forgets its saved identity, the PC comes back WITH A NEW ONE — and until now
/// the old record stayed forever, so the window showed two Desktops, one of them offline for good.
///
/// The rule that makes it safe: a record is retired only when it is this machine's, is NOT the record this very run is
/// using, and has not been heard from for a while.
/// </summary>
public static class FloSyncRetire
{
	/// <summary>How long a record must sit untouched before this PC retires it. Two hours.</summary>
	public static readonly TimeSpan QuietFor = TimeSpan.FromHours(2);

	/// <summary>
	/// Decides, without touching anything. A file qualifies — and only a `.json` registration or a `.links` pairing — when
	/// it is for THIS machine, is not the record this run is using, and has not been heard from within <see cref="QuietFor"/>.
	/// </summary>
	/// <param name="files">Path and text of every record in the registry.</param>
	/// <param name="machine">This PC's identity, lower-cased form not needed — compared ignoring case.</param>
	/// <param name="ownDeviceId">This run's own id.</param>
	/// <param name="ownStem">The file NAME (no extension) of the record this run is using, compared ignoring case.</param>
	/// <param name="nowUtc">For the tests; the present moment otherwise.</param>
	/// <remarks>
	/// What does NOT qualify:
	/// <list type="bullet">
	/// <item><b>A record heard from lately</b>, within the quiet window: it is a live sibling.</item>
	/// <item><b>A record that names another machine.</b> It belongs to whoever it names, and only that machine may retire
	/// it. A record that names no machine at all is left alone too.</item>
	/// </list>
	/// </remarks>
	public static List<RetiredIdentityFile> Plan(
		IEnumerable<(string Path, string Text)> files, string machine, string ownDeviceId, string ownStem, DateTime? nowUtc = null)
	{
		// Tests pass the moment; otherwise the present.
		DateTime now = nowUtc ?? DateTime.UtcNow;
		var found = new List<RetiredIdentityFile>();
		string onThisPc = (machine ?? "").Trim();
		string own = (ownDeviceId ?? "").Trim();
		// No machine name or an invalid own id means the sweep cannot tell whose records are
		// whose, so nothing is retired.
		if (onThisPc.Length == 0 || !FloSyncRegistry.IsValidDeviceId(own.ToUpperInvariant()))
		{
			return found;
		}
		foreach ((string path, string text) in files)
		{
			try
			{
				string name = Path.GetFileName(path);
				// The record this run uses is skipped by name before it is even parsed, so it can
				// never qualify.
				if (string.Equals(Path.GetFileNameWithoutExtension(name), ownStem, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				string? deviceId = null, recordMachine = null;
				// MaxValue is never older than the quiet window, so an unreadable time keeps the
				// record.
				DateTime updated = DateTime.MaxValue; // a record that will not say when it last spoke is not quiet
				if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
				{
					FloSyncDeviceEntry? e = FloSyncRegistry.Parse(text);
					deviceId = e?.DeviceId;
					recordMachine = e?.Machine;
					updated = e?.UpdatedUtc ?? DateTime.MaxValue;
				}
				else if (name.EndsWith(".links", StringComparison.OrdinalIgnoreCase))
				{
					FloSyncLinkFile? l = FloSyncLinks.Parse(text);
					deviceId = l?.DeviceId;
					recordMachine = l?.Machine;
					updated = l?.UpdatedUtc ?? DateTime.MaxValue;
				}
				if (deviceId == null || recordMachine == null)
				{
					continue; // neither a registration nor a pairing, or it cannot be read safely
				}
				// Example: at 12:00 a record updated 10:30 is kept; one updated 09:59 is quiet
				// enough.
				if (updated > now - QuietFor)
				{
					continue; // heard from lately, so a live sibling of this one
				}
				if (!string.Equals(recordMachine.Trim(), onThisPc, StringComparison.OrdinalIgnoreCase))
				{
					continue; // somebody else's record — NEVER this machine's to retire, however stale it is
				}
				// A second file carrying this run's own id is kept too, even under another name.
				if (string.Equals(deviceId, own, StringComparison.OrdinalIgnoreCase))
				{
					continue; // the very record in our hand
				}
				found.Add(new RetiredIdentityFile(path, deviceId));
			}
			catch
			{
				// One plainly wrong record must never stop the rest of them being swept.
			}
		}
		return found;
	}

	/// <summary>
	/// Reads the registry folder, retires what qualifies, and says what it did. This run's own record is matched by file
	/// name rather than by id, so it can never retire itself.
	/// </summary>
	/// <param name="allowed">Whether this path is a FloSync node's to touch.</param>
	/// <remarks>
	/// When an outbox folder is given, the retirements go through it rather than straight onto the registry: a
	/// `.flosync-deleted` file named after the record is written there, instead of the record being deleted.
	/// </remarks>
	public static List<RetiredIdentityFile> Run(
		string registryFolder, string machine, string myId, string ownStem, string? outboxFolder,
		Func<string, bool> allowed, Action<string>? warn = null)
	{
		var retired = new List<RetiredIdentityFile>();
		var files = new List<(string Path, string Text)>();
		try
		{
			if (!Directory.Exists(registryFolder))
			{
				return retired;
			}
			foreach (string path in Directory.EnumerateFiles(registryFolder))
			{
				if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
					|| path.EndsWith(".links", StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						// Files above 256 KiB are not read at all and so are never retired.
						if (new FileInfo(path).Length <= 262144)
						{
							files.Add((path, File.ReadAllText(path)));
						}
					}
					catch
					{
					}
				}
			}
		}catch(Exception ex)
		{
			warn?.Invoke("the registry folder could not be read: " + ex.Message);
			return retired;
		}
		// Plan runs on what was read; a failure on one record below is warned about and the rest
		// go on.
		foreach (RetiredIdentityFile c in Plan(files, machine, myId, ownStem))
		{
			try
			{
				if (!allowed(c.Path))
				{
					continue; // not this node's to touch
				}
				string name = Path.GetFileName(c.Path);
				if (outboxFolder != null)
				{
					// Through the outbox: one instruction per dead record.
					string sentence = Path.Combine(outboxFolder, name) + ".flosync-deleted";
					// An instruction already waiting is not written again, and the record is not
					// reported as retired twice.
					if (File.Exists(sentence))
					{
						continue; // already asked for
					}
					DateTime at = DateTime.UtcNow;
					// The write time is set to the same moment the file holds, so both agree.
					SyderioAreaFiles.WriteAtomic(sentence, at.ToString("o"));
					File.SetLastWriteTimeUtc(sentence, at);
				}
				else
				{
					File.Delete(c.Path);
				}
				retired.Add(c);
			}
			catch(Exception ex)
			{
				warn?.Invoke(Path.GetFileName(c.Path) + " could not be retired: " + ex.Message);
			}
		}
		return retired;
	}
}

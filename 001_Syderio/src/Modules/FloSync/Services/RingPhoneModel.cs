/*
 * Builds one ring icon per snapshot phone, sorted by person name, then label, then phone id, and
 * picks the pc each icon attaches to. The tooltip joins the title, detail, status and kept-files
 * lines with newlines.
 */
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

// Turns the snapshot's phones into ring icons. Each phone attaches to one of its pcs: this pc first,
// then an online one, then an offline one; never the server.
public static class RingPhoneModel
{
    public static List<RingPhone> Build(FloSyncSnapshot s, RingPc? server, IReadOnlyList<RingPc> online, IReadOnlyList<RingPc> offline)
    {
        var icons = new List<RingPhone>();
        if (s.Phones is null || s.Phones.Count == 0)
            return icons;
        // Candidates exclude any pc flagged as server and any whose id matches the server's id
        // case-insensitively; the pcs.Contains checks below keep the online and offline picks
        // within this set.
        var pcs = online.Concat(offline).Where(p => !p.IsServer && (server is null || !string.Equals(p.Id, server.Id, System.StringComparison.OrdinalIgnoreCase))).ToList();

        foreach (var p in s.Phones.OrderBy(p => p.PersonName, System.StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Label, System.StringComparer.OrdinalIgnoreCase).ThenBy(p => p.PhoneId, System.StringComparer.Ordinal))
        {
            var mine = new HashSet<string>(p.PcIds ?? System.Array.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
            // If none of the phone's PcIds matches a candidate, pc stays null and the icon gets a
            // null pc id.
            var pc = pcs.FirstOrDefault(x => x.IsThis && mine.Contains(x.Id))
                ?? online.FirstOrDefault(x => mine.Contains(x.Id) && pcs.Contains(x))
                ?? offline.FirstOrDefault(x => mine.Contains(x.Id) && pcs.Contains(x));

            var lines = new List<string> { PhoneAccess.Title(p.PersonName) };
            // The platform is appended in brackets only when it is non-empty and not already in
            // the label; for example, label "Work" with platform "Android" gives "Work (Android)".
            var detail = (p.Label + (p.Platform.Length > 0 && !p.Label.Contains(p.Platform, System.StringComparison.OrdinalIgnoreCase) ? " (" + p.Platform + ")" : "")).Trim();
            if (detail.Length > 0) lines.Add(detail);
            lines.Add(p.Online ? "Online" : p.LastSeenUtc.HasValue ? "Last seen: " + FloSyncText.When(p.LastSeenUtc.Value) : "Not seen yet");
            lines.Add(PhoneAccess.KeptText(p.KeptFiles, p.KeptBytes));

            icons.Add(new RingPhone(
                p.TargetId,
                PhoneAccess.FirstName(p.PersonName),
                p.Online ? "Online" : "Offline",
                p.Online,
                p.Transferring,
                pc?.Id,
                string.Join("\n", lines),
                p.PersonName));
        }
        return icons;
    }
}

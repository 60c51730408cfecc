/*
 * Works out which computers get a folder, and builds the text that says so. People picks the
 * computers that can be ticked, and Of combines that list with each computer's roots in the
 * AccessList to give every computer a tick state at one path, plus a count and a tooltip. Toggle
 * does not change the list it is given: it asks FloSyncAccess for the changed list, then reports
 * the new roots and what would be lost. PartsOf, PartText, PartTip and PartsByDevice describe
 * computers that have only some folders inside a company folder. Computers that were removed count
 * as having nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Syderio.Modules.FloSync.Services
{
    public static class SubFolderTicks
    {
        /// <summary>
        /// Devices are grouped by normalized id and the first of each group is kept. This PC comes
        /// first, then the rest ordered by name, ignoring case.
        /// </summary>
        public static IReadOnlyList<FloSyncDeviceView> People(IEnumerable<FloSyncDeviceView> devices) =>
            devices
                .Where(d => !FloSyncFolderPeople.IsServer(d)
                            && !string.IsNullOrWhiteSpace(d.DeviceId)
                            && AccessTargets.IsDevice(d.DeviceId))
                .GroupBy(d => FloSyncAccess.NormalizeDevice(d.DeviceId), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(d => d.IsThisPc ? 0 : 1)
                .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>Every computer's tick at one folder.</summary>
        public static SubTickView Of(AccessList list, string path, IEnumerable<FloSyncDeviceView> devices,
            IReadOnlyList<FloSyncRemovedPc>? removed = null)
        {
            string canon = FloSyncAccess.CanonPath(path);
            var people = new List<SubTickPerson>();
            foreach (FloSyncDeviceView d in People(devices))
            {
                string id = FloSyncAccess.NormalizeDevice(d.DeviceId);
                // A removed computer is given an empty root list, so its state comes out as for a
                // computer with nothing ticked.
                bool isRemoved = RemovedPcs.IsRemoved(removed, id);
                IReadOnlyList<string> roots = isRemoved ? Array.Empty<string>() : list.Roots(id);

                AccessState state = FloSyncAccess.StateOf(roots, canon);
                // The covering root is only looked up when the state is Ticked; Partly and other
                // states have no holder.
                string? holder = state == AccessState.Ticked ? FloSyncAccess.CoveringRoot(roots, canon) : null;

                // A tick on a folder that holds this one is named, so the person can see where it comes from.
                string? via = holder != null && !string.Equals(holder, canon, StringComparison.OrdinalIgnoreCase)
                    ? holder : null;

                // This PC is passed as connected whatever its Connected flag says.
                people.Add(new SubTickPerson(id,
                    d.IsThisPc ? d.Name + " (this PC)" : d.Name,
                    state, via, d.IsThisPc, d.IsThisPc || d.Connected, isRemoved));
            }

            int has = people.Count(x => x.Has);
            int partly = people.Count(x => x.State == AccessState.Partly);
            return new SubTickView(canon, people, has, partly, CountText(has), TipText(canon, people));
        }

        /// <summary>
        /// For example, 0 gives "Nobody", 1 gives "1 person" and 1200 gives "1,200 people".
        /// </summary>
        public static string CountText(int has) =>
            has == 1 ? "1 person" : has == 0 ? "Nobody" : has.ToString("N0", CultureInfo.InvariantCulture) + " people";

        // Names who has it, straight.
        // Those who keep a folder inside it are not here.
        private static string TipText(string path, IReadOnlyList<SubTickPerson> people)
        {
            string name = LastPart(path);
            var had = people.Where(x => x.Has).ToList();
            if (had.Count == 0)
            {
                return "Nobody gets " + name + " on its own computer"
                    + (people.Any(x => x.State == AccessState.Partly) ? " (some people get folders inside it)." : ".");
            }
            // For example: "Gets Reports: PC-1, PC-2 (with Finance).", where PC-2 has Reports
            // through a tick on Finance.
            return "Gets " + name + ": "
                + string.Join(", ", had.Select(x => x.Via == null ? x.Name : x.Name + " (with " + LastPart(x.Via) + ")"))
                + ".";
        }

        /// <summary>Compute a tick change to submit, from the client.</summary>
        public static SubTickPlan Toggle(AccessList list, string deviceId, string path, IFolderTree tree,
            IEnumerable<FloSyncFolder> folders, IReadOnlyList<FloSyncRemovedPc>? removed = null)
        {
            // The id is normalized before any check, and the plan carries the normalized form.
            string id = FloSyncAccess.NormalizeDevice(deviceId);
            string[] none = Array.Empty<string>();
            if (!AccessTargets.IsDevice(id))
            {
                return new SubTickPlan(false, "Only a computer can be ticked here.", id, none, AccessDiff.None, none);
            }
            if (RemovedPcs.IsRemoved(removed, id))
            {
                return new SubTickPlan(false, "This computer was removed from the network. Add it back first.",
                    id, none, AccessDiff.None, none);
            }

            // The roots are read before the toggle, so the diff compares the old list with the
            // changed one.
            IReadOnlyList<string> before = list.Roots(id);
            AccessChange change = FloSyncAccess.Toggle(list, id, path, tree, folders, null);
            if (!change.Changed)
            {
                // When nothing changed, the plan returns the unchanged roots together with the
                // error, or "Nothing changed." if there is none.
                return new SubTickPlan(false, change.Error ?? "Nothing changed.", id, before, AccessDiff.None, none);
            }

            IReadOnlyList<string> after = change.List.Roots(id);
            AccessDiff diff = FloSyncAccess.DiffRoots(before, after);
            // Trimmed roots are listed as, for example, "A (all of it except A\B, A\C)", after the
            // roots that are dropped entirely.
            List<string> losing = diff.Removed
                .Concat(diff.Trimmed.Select(t => t.Path + " (all of it except " + string.Join(", ", t.Keep) + ")"))
                .ToList();
            return new SubTickPlan(true, null, id, after.ToList(), diff, losing);
        }

        /// <summary>Parts of <paramref name="companyPath"/> on one computer's own list: ticks
        /// inside the folder only, never the folder itself.</summary>
        public static IReadOnlyList<string> PartsOf(IReadOnlyList<string> roots, string companyPath)
        {
            string pre = FloSyncAccess.CanonPath(companyPath);
            // If any root covers the whole company folder, the computer has all of it, so there
            // are no parts to list. An empty path also gives no parts.
            if (pre.Length == 0 || roots.Any(r => FloSyncAccess.Covers(r, pre)))
            {
                return Array.Empty<string>();
            }
            // Only roots strictly below the company folder are kept, sorted ignoring case.
            return roots.Where(r => FloSyncAccess.StrictlyInside(pre, r))
                .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Says which folders of a company a computer has.</summary>
        public static string PartText(string companyPath, IReadOnlyList<string> parts)
        {
            if (parts.Count == 0)
            {
                return "";
            }
            string pre = FloSyncAccess.CanonPath(companyPath);
            // The full path, when the folder can be placed under the company, so two parts with
            // one last name are still two names.
            var names = parts
                .Select(p => FloSyncAccess.StrictlyInside(pre, p) ? p.Substring(pre.Length + 1) : LastPart(p))
                .ToList();
            // Four names, for example, give "a, b and 2 more"; the text then ends with " only".
            string list = names.Count switch
            {
                1 => names[0],
                2 => names[0] + " and " + names[1],
                3 => names[0] + ", " + names[1] + " and " + names[2],
                _ => names[0] + ", " + names[1] + " and " + (names.Count - 2).ToString(CultureInfo.InvariantCulture) + " more",
            };
            return list + " only";
        }

        public static string PartTip(string companyPath, IReadOnlyList<string> parts) =>
            parts.Count == 0
                ? ""
                : "Gets only these folders of " + LastPart(companyPath) + ": "
                  + string.Join(", ", parts) + ". Nothing else of " + LastPart(companyPath) + " is on it.";

        /// <summary>Who has parts of a company, and which parts. Keyed by computer, only
        /// computers that have any.</summary>
        public static IReadOnlyDictionary<string, IReadOnlyList<string>> PartsByDevice(
            AccessList list, string companyPath, IEnumerable<string> deviceIds,
            IReadOnlyList<FloSyncRemovedPc>? removed = null)
        {
            // Keys ignore case, so the same computer given in two spellings fills one entry, and
            // the later one wins.
            var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in deviceIds)
            {
                string id = FloSyncAccess.NormalizeDevice(raw);
                // Ids that are not computers, and computers that were removed, are skipped without
                // an entry.
                if (!AccessTargets.IsDevice(id) || RemovedPcs.IsRemoved(removed, id))
                {
                    continue;
                }
                IReadOnlyList<string> parts = PartsOf(list.Roots(id), companyPath);
                if (parts.Count > 0)
                {
                    map[id] = parts;
                }
            }
            return map;
        }

        public static bool Offers(string path, IEnumerable<string> companyPaths)
        {
            string p = FloSyncAccess.CanonPath(path);
            // This is true only for a path strictly inside a company folder; the company folder
            // itself gives false.
            return p.Length > 0 && companyPaths.Any(c => FloSyncAccess.StrictlyInside(FloSyncAccess.CanonPath(c), p));
        }

        private static string LastPart(string path)
        {
            string c = FloSyncAccess.CanonPath(path);
            // Returns the text after the last backslash, or the whole canonical path when it has
            // none.
            int i = c.LastIndexOf('\\');
            return i < 0 ? c : c.Substring(i + 1);
        }
    }
}

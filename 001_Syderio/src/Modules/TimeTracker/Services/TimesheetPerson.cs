using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Syderio.Data;
using Syderio.Helpers;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// Whose timesheet a computer's time belongs to.
    ///
    /// A workstation has one owner, but other people sometimes use it. Their time still has to reach
    /// that person's own timesheet, not land on the owner's. Two ideas keep that sane:
    ///
    ///   PERSON STORES. Each person has one local database in a folder of their own. Owner time
    ///   writes where it always has; a person's time writes to his store.
    ///
    ///   THE SESSION, NOT A SWITCH. There is no manual "log off" action to forget. A session is one
    ///   computer, one person, and the stretch of time they are signed in. Signing in starts one;
    ///   signing out, another person signing in, sleep, or going away ends it.
    ///
    /// Precedence, most specific first:
    ///   1. someone is signed in. They take the time - as owner time when they are the PC owner,
    ///      otherwise in a store of their own.
    ///   2. nobody is signed in: the time stays with the PC owner.
    /// The PC owner is the stored owner, else the single user of the cloud queue folder, else the
    /// signed-in user when the account e-mail agrees with the e-mail set on this PC.
    /// </summary>
    internal static class TimesheetPerson
    {
        // Machine setting naming the user remembered across a restart.
        public const string SessionUserSettingKey = "TimesheetSessionUserId";

        /// <summary>Folder of everyone's per-person stores on this computer.</summary>
        public static string PeopleRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syderio", "People");

        /// <summary>Folder of the cloud queue folders belonging to other people's stores.</summary>
        public static string VisitorQueueRoot => Path.Combine(TimesheetOwner.QueueRoot, "visitors");

        /// <summary>A person's own folder name, derived from their id.</summary>
        public static string PersonFolder(string peopleRoot, string personId)
            => Path.Combine(peopleRoot, Guid.Parse(personId).ToString("N"));

        /// <summary>A person's queue folder name in the cloud, derived from their id.</summary>
        public static string PersonQueueFolder(string visitorQueueRoot, string personId)
            => Path.Combine(visitorQueueRoot, Guid.Parse(personId).ToString("N"));

        /// <summary>
        /// Decide the session: who the time belongs to, and whether the owner is to be established.
        /// Pure.
        /// </summary>
        public static TimesheetSessionDecision Decide(
            string storedOwner,
            string? queueFolderOwner,
            string? signedInId,
            string? signedInEmail,
            string? storedSessionId,
            bool hasStoredSession,
            bool signedOutByUser,
            string machineEmail)
        {
            // 1. who is signed in now
            string? signedIn = Normalise(signedInId);
            // A live sign-in always wins; the remembered session only stands in when nobody is
            // signed in and the person did not sign out themselves.
            string? session = signedIn;
            if (session == null && hasStoredSession && !signedOutByUser)
                session = Normalise(storedSessionId);

            // 2. what the owner is known to be
            string? owner = Normalise(storedOwner);
            // Set only when the owner was inferred here rather than read back, so the caller knows
            // to store it.
            bool establish = false;
            string basis;
            if (owner != null)
            {
                basis = "stored owner";
            }
            else
            {
                // a queue folder with a single user's work is that user's
                var folder = Normalise(queueFolderOwner);
                // Second choice after the stored owner: the user of a single cloud queue folder is
                // taken as owner before any sign-in is considered.
                if (folder != null)
                {
                    owner = folder;
                    establish = true;
                    basis = "single cloud queue folder";
                }
                else if (signedIn != null
                    && (string.IsNullOrWhiteSpace(machineEmail) || SameEmail(signedInEmail, machineEmail)))
                {
                    // The signed-in user is taken to be the owner only when the account e-mail agrees
                    // with the e-mail typed into this PC - that is the owner recognising their own PC.
                    owner = signedIn;
                    // With no PC e-mail set, any signed-in user is accepted as owner; with one
                    // set, a missing or different account e-mail leaves the owner unproven.
                    establish = true;
                    basis = string.IsNullOrWhiteSpace(machineEmail)
                        ? "signed-in user (no PC e-mail set)"
                        : "signed-in e-mail matches the PC e-mail";
                }
                else
                {
                    // Owner stays null here; a signed-in person then gets their own store rather
                    // than the owner's.
                    basis = "owner not proven";
                }
            }

            // 3. the rule
            if (session == null)
                return new TimesheetSessionDecision(TimesheetStoreKind.Owner, null, owner, establish, basis + ", nobody signed in: time stays with the PC owner");
            // An unproven owner never receives a signed-in person's time, and establish is forced
            // false so nobody is recorded as owner.
            if (owner == null)
                return new TimesheetSessionDecision(TimesheetStoreKind.Person, session, null, false, basis + ": the signed-in person gets a store of their own");
            // Both sides come from Normalise, so "D" formatting makes this plain string comparison
            // case- and brace-insensitive.
            if (session == owner)
                return new TimesheetSessionDecision(TimesheetStoreKind.Owner, session, owner, establish, basis + ": the PC owner is signed in");
            return new TimesheetSessionDecision(TimesheetStoreKind.Person, session, owner, establish, basis + ": someone other than the PC owner is signed in");
        }

        // ------------------------------------------------------------------
        // Identity and naming
        // ------------------------------------------------------------------

        public static string ResolvePersonName(string personId, string? email, IEnumerable<Syderio.Services.EmployeeInfo>? roster, string? loginName)
        {
            string? name = null;
            // The roster is consulted only with an e-mail; then the login name, then the part
            // before '@', e.g. "ann.lee@x" gives "ann.lee".
            if (!string.IsNullOrWhiteSpace(email) && roster != null)
                name = roster.FirstOrDefault(e => SameEmail(e.Email, email))?.Name;
            if (string.IsNullOrWhiteSpace(name))
                name = loginName;
            if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email) && email.Contains('@'))
                name = email.Substring(0, email.IndexOf('@'));
            name = SafeFolderName(name);
            // Last resort for when every source is blank or cleans to nothing: the first 8 hex
            // digits of the id, e.g. "Person 3f2a9c10". Throws if personId is not a Guid.
            return !string.IsNullOrWhiteSpace(name) ? name! : ("Person " + Guid.Parse(personId).ToString("N").Substring(0, 8));
        }

        private static string SafeFolderName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            char[] bad = Path.GetInvalidFileNameChars();
            var cleaned = new string(name!.Trim().Select(c => bad.Contains(c) ? ' ' : c).ToArray());
            // Invalid characters become spaces, runs of spaces collapse, and leading or trailing
            // dots and spaces are cut, so "a/b. " gives "a b".
            return string.Join(" ", cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
        }

        // ------------------------------------------------------------------
        // Stores
        // ------------------------------------------------------------------

        /// <summary>
        /// Create (or open) a person's own store. A fresh store is seeded from the machine's settings
        /// so it does not start out empty; after that it is fully the person's own.
        /// </summary>
        public static SyderioDatabase OpenPersonStore(string peopleRoot, string personId, SyderioDatabase machine, string? personName, string? email)
        {
            string folder = PersonFolder(peopleRoot, personId);
            Directory.CreateDirectory(folder);
            var db = new SyderioDatabase(Path.Combine(folder, "syderio.db"));
            // The fallback is set up before seeding and naming, so the person's store already
            // reads machine settings it has not overridden yet.
            db.UseSettingsFallback(machine);
            // Seeding runs on every open, not just the first; it only adds roots and projects the
            // store lacks, so reopening does not duplicate them.
            SeedFromMachine(db, machine);

            string? name = string.IsNullOrWhiteSpace(personName) ? null : personName!.Trim();
            // The placeholder name is written only when there is no own FirstName, so a real name
            // set earlier is not overwritten on reopen.
            if (name == null && string.IsNullOrWhiteSpace(db.GetOwnSetting("FirstName")))
                name = ResolvePersonName(personId, null, null, null);
            if (name != null)
            {
                var (first, surname) = SplitName(name);
                db.SetSetting("FirstName", first);
                db.SetSetting("Surname", surname);
            }
            if (!string.IsNullOrWhiteSpace(email))
                db.SetSetting("Email", email!.Trim());
            else if (db.GetOwnSetting("Email") == null)
                db.SetSetting("Email", "");
            // Marks the store with its person's id in "D" form, the same form Decide compares.
            db.SetSetting("TimesheetStorePersonId", Normalise(personId));
            return db;
        }

        /// <summary>Every store that lives on this computer: the open database first, then each person's not already open.</summary>
        public static void ForEachPersonStore(string peopleRoot, SyderioDatabase? open, Action<SyderioDatabase> action)
        {
            string? openPath = null;
            // If the path cannot be resolved, openPath stays null and no folder is skipped, so the
            // open store may be visited twice.
            try { openPath = open == null ? null : Path.GetFullPath(open.DatabasePath); } catch { }

            if (open != null)
            {
                // Each store's failure is logged and swallowed so one bad store does not stop the
                // sweep over the rest.
                try { action(open); }
                catch (Exception ex) { Logger.Warn($"[TimesheetPerson] store sweep: {ex.Message}"); }
            }
            try
            {
                if (!Directory.Exists(peopleRoot)) return;
                foreach (string dir in Directory.EnumerateDirectories(peopleRoot))
                {
                    // Only folders named like PersonFolder (32 hex digits, no dashes) count as
                    // stores; anything else under the root is ignored.
                    if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out _)) continue;
                    string dbPath = Path.Combine(dir, "syderio.db");
                    if (!File.Exists(dbPath)) continue;
                    // Skips the already-open database so the action does not run on it twice
                    // through a second connection.
                    if (openPath != null && string.Equals(Path.GetFullPath(dbPath), openPath, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        using var db = new SyderioDatabase(dbPath);
                        action(db);
                    }
                    catch (Exception ex) { Logger.Warn($"[TimesheetPerson] store sweep: {ex.Message}"); }
                }
            }
            catch (Exception ex) { Logger.Warn($"[TimesheetPerson] store sweep: {ex.Message}"); }
        }

        public static string StoreName(SyderioDatabase person)
            => (person.GetOwnSetting("FirstName") + " " + person.GetOwnSetting("Surname")).Trim();

        internal static void SeedFromMachine(SyderioDatabase person, SyderioDatabase machine)
        {
            try
            {
                // Roots are matched on path, marker, type and project name together, ignoring
                // case; a root differing in any of these is added.
                var roots = new HashSet<string>(person.GetProjectRoots().Select(RootKey), StringComparer.OrdinalIgnoreCase);
                foreach (var r in machine.GetProjectRoots())
                    if (roots.Add(RootKey(r)))
                        person.AddProjectRoot(r.Path, r.Marker, r.ProjectName, r.RootType);

                var names = new HashSet<string>(person.GetAllProjects().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
                foreach (var p in machine.GetAllProjects())
                    if (!string.IsNullOrWhiteSpace(p.Name) && names.Add(p.Name))
                        person.EnsureProject(p.Name, p.FolderRoot, p.IsManual);
            }
            catch (Exception ex) { Logger.Warn($"[TimesheetPerson] machine settings not copied into the person store: {ex.Message}"); }
        }

        private static string RootKey(Syderio.Models.ProjectRoot r) => r.Path + "|" + r.Marker + "|" + r.RootType + "|" + r.ProjectName;

        internal static (string first, string surname) SplitName(string name)
        {
            string n = (name ?? "").Trim();
            int i = n.IndexOf(' ');
            // Splits at the first space only, so "Mary Ann Lee" gives "Mary" and "Ann Lee"; a
            // single word leaves surname "".
            return i < 0 ? (n, "") : (n.Substring(0, i), n.Substring(i + 1).Trim());
        }

        public static string VisitorBannerText(string? personName, string? ownerName)
        {
            string who = string.IsNullOrWhiteSpace(personName) ? "you" : personName!.Trim();
            string owner = string.IsNullOrWhiteSpace(ownerName) ? "this computer's owner" : ownerName!.Trim();
            return $"Signed in as {who}. Time on this computer is kept as your own and goes to your own timesheet, not to {owner}.";
        }

        // ------------------------------------------------------------------
        // text
        // ------------------------------------------------------------------

        internal static bool SameEmail(string? a, string? b)
            => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
               && string.Equals(a!.Trim(), b!.Trim(), StringComparison.OrdinalIgnoreCase);

        internal static string? Normalise(string? id)
        {
            // Blank, malformed and all-zero ids all become null, which callers read as "no
            // person".
            if (!Guid.TryParse(id?.Trim(), out var g) || g == Guid.Empty) return null;
            return g.ToString("D");
        }
    }
}

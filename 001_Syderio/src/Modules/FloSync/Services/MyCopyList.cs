/*
 * Writes, per folder, a readable text list and a JSON record after a copy run, then lets later
 * calls append a cleanup note and read the record back. All three public methods find the same
 * pair of files from the folder name through SafeName plus a fixed suffix, so they must be given
 * the same list folder and folder name. Write groups plan items by kind into titled sections and
 * looks up journal "file" records for where files actually went. NoteCleanedUp adds "cleaned" keys
 * that ReadSummary turns into the summary's cleanup flag. Each method catches every exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Writes the list a person reads after FloSync brings their copy of a folder
/// into the drive. Two files are written into the list folder: a plain text list
/// to read, and a small JSON record of the same run that can be read back.
/// A write that fails never throws; it only returns null.
/// </summary>
public static class MyCopyList
{
    public const string TextSuffix = ".my-copy.txt";
    public const string JsonSuffix = ".my-copy.json";

    public static string SafeName(string folderName)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Every character the platform rejects in a file name becomes '_', then leading and
        // trailing dots and spaces are cut; for example "a/b." becomes "a_b.", then "a_b".
        var clean = new string(folderName.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        // A name made only of dots and spaces, such as "...", trims to nothing and falls back to
        // "folder".
        return clean.Length == 0 ? "folder" : clean;
    }

    public static string TextFileFor(string listFolder, string folderName) =>
        Path.Combine(listFolder, SafeName(folderName) + TextSuffix);

    public static string JsonFileFor(string listFolder, string folderName) =>
        Path.Combine(listFolder, SafeName(folderName) + JsonSuffix);

    /// <returns>The text file, or null if nothing could be written.</returns>
    public static string? Write(string listFolder, string folderName, string user, MyCopyPlan plan,
        MyCopyJournal journal, string holdingRoot, string oldRoot, string driveRoot,
        MyCopyMode mode, IReadOnlyList<string> pending, IReadOnlyList<string> left, string state, DateTime nowUtc)
    {
        // Plan paths are relative to the drive, so every item shown in the list is joined onto
        // driveRoot first.
        string F(string rel) => Path.Combine(driveRoot, rel);
        try
        {
            // Created before anything is written so the first run for a folder does not fail on a
            // missing list folder.
            Directory.CreateDirectory(listFolder);

            // The journal carries where each file really went, so the list can say
            // where it is kept instead of only naming the holding place.
            var recs = journal.ReadAll().Where(o => o["t"]?.GetValue<string>() == "file").ToList();
            // LastOrDefault means the newest journal record for a path wins; paths match without
            // regard to case, and a null result lets the caller fall back to holdingRoot.
            string? HeldBecause(string rel, string how) =>
                recs.LastOrDefault(r => string.Equals(r["rel"]?.GetValue<string>(), rel, StringComparison.OrdinalIgnoreCase)
                    && r["how"]?.GetValue<string>() == how)?["dest"]?.GetValue<string>();
            // Reads the "held" field of the last "replaced" record, which is where the server's
            // version went when the user's file took its name.
            string? Held(string rel) =>
                recs.LastOrDefault(r => string.Equals(r["rel"]?.GetValue<string>(), rel, StringComparison.OrdinalIgnoreCase)
                    && r["how"]?.GetValue<string>() == "replaced")?["held"]?.GetValue<string>();

            var sb = new StringBuilder();
            // Formatted with the invariant culture, so month names are English whatever the
            // machine's language.
            var when = nowUtc.ToLocalTime().ToString("d MMMM yyyy 'at' HH:mm", CultureInfo.InvariantCulture);
            sb.AppendLine("Your copy of " + folderName + ", brought in on " + when + ".");
            sb.AppendLine("Your old folder was " + oldRoot + ".");
            sb.AppendLine(mode == MyCopyMode.CopyAndLeave
                ? "Nothing was taken out of your old folder. Clean up your old copy from the FloSync page once your old sync tool no longer covers it."
                : "Your old files were moved into FloSync's Removed copies place and are kept there for 30 days.");
            sb.AppendLine();
            // Unlike the sections below, this line is written even when its count is zero.
            sb.AppendLine("Same as the server (" + (plan.Count(MyCopyKind.Same) + plan.Count(MyCopyKind.AlreadyBroughtIn)).ToString("N0", CultureInfo.InvariantCulture)
                + " files). Nothing was copied or renamed for these.");

            void Bullets(string title, IEnumerable<string> lines)
            {
                var list = lines.ToList();
                // An empty section is skipped entirely, heading included, so the list shows only
                // the groups that have entries.
                if (list.Count == 0) return;
                sb.AppendLine();
                sb.AppendLine(title + " (" + list.Count.ToString("N0", CultureInfo.InvariantCulture) + ")");
                foreach (var l in list) sb.AppendLine("  " + l);
            }

            // Whole-folder items also state how many files they carried, for example "Folder
            // D:\Drive\Reports (12 files, from Old\Reports)".
            string Got(MyCopyItem i) => (i.Kind == MyCopyKind.WholeFolderNamed ? "Folder " : "File ")
                + F(i.Target) + (i.Kind == MyCopyKind.WholeFolderNamed ? " (" + i.Files.ToString("N0", CultureInfo.InvariantCulture)
                    + " files, from " + i.Rel + ")" : " (from " + i.Rel + ")");
            string Up(MyCopyItem i) => F(i.Target);
            string Replaced(MyCopyItem i) => F(i.Rel) + " (the server's version is in " + (Held(i.Rel) ?? holdingRoot) + ")";
            string InHolding(MyCopyItem i) => i.Rel + " is in " + (HeldBecause(i.Rel, "hold") ?? holdingRoot);

            // UserReplaces items appear here and again in the section two lines below, once under
            // the name they took and once for the server copy set aside.
            Bullets("Got your name", plan.Items.Where(i => i.Kind is MyCopyKind.UserReplaces or MyCopyKind.Named or MyCopyKind.WholeFolderNamed or MyCopyKind.OnlyMineNamed).Select(Got));
            Bullets("Copied into the drive under their own name", plan.Items.Where(i => i.Kind == MyCopyKind.CopyUp).Select(Up));
            Bullets("Your newer version took the name. The server's version is set aside", plan.Items.Where(i => i.Kind == MyCopyKind.UserReplaces).Select(Replaced));
            Bullets("Set aside outside the drive, in " + holdingRoot, plan.Items.Where(i => i.Kind == MyCopyKind.UserToHolding).Select(InHolding));
            Bullets("Left in your old folder", left);
            Bullets("Still waiting, the next run does them", pending);

            // Written without a byte order mark, and it replaces any earlier list for a folder
            // with the same safe name.
            File.WriteAllText(TextFileFor(listFolder, folderName), sb.ToString(), new UTF8Encoding(false));

            // The record that is read back later. A cleanup note may be added to it
            // afterwards by NoteCleanedUp.
            int gotName = plan.GotYourName;
            // Counts are stored as numbers and the mode as its enum name; ReadSummary and
            // MyCopySummary.CanCleanUp compare these strings, so renaming a key or enum value
            // breaks reading back.
            var rec = new JsonObject
            {
                ["folder"] = folderName,
                ["user"] = user,
                ["journal"] = journal.Id,
                ["oldRoot"] = oldRoot,
                ["driveRoot"] = driveRoot,
                ["mode"] = mode.ToString(),
                ["state"] = state,
                ["utc"] = nowUtc.ToString("o", CultureInfo.InvariantCulture),
                ["same"] = plan.Count(MyCopyKind.Same) + plan.Count(MyCopyKind.AlreadyBroughtIn),
                ["gotYourName"] = gotName,
                ["copiedUp"] = plan.Count(MyCopyKind.CopyUp),
                ["replaced"] = plan.Count(MyCopyKind.UserReplaces),
                ["setAside"] = plan.Count(MyCopyKind.UserToHolding),
                ["left"] = left.Count,
                ["pending"] = pending.Count,
                ["holdingRoot"] = holdingRoot,
                ["list"] = TextFileFor(listFolder, folderName),
            };
            File.WriteAllText(JsonFileFor(listFolder, folderName), rec.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            // If the JSON write throws, the text list is already on disk but the method still
            // returns null.
            return TextFileFor(listFolder, folderName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Notes a later cleanup in the list and the record written for the folder.
    /// </summary>
    public static void NoteCleanedUp(string listFolder, string folderName, int moved, DateTime nowUtc)
    {
        try
        {
            var text = TextFileFor(listFolder, folderName);
            var json = JsonFileFor(listFolder, folderName);
            // Uses the same date format as Write so the note reads like the rest of the list.
            var when = nowUtc.ToLocalTime().ToString("d MMMM yyyy 'at' HH:mm", CultureInfo.InvariantCulture);
            if (File.Exists(text))
            {
                // One moved file gets the singular wording; zero or more than one get the plural.
                File.AppendAllText(text, Environment.NewLine + "On " + when + " "
                    + moved.ToString("N0", CultureInfo.InvariantCulture) + (moved == 1 ? " file was" : " files were")
                    + " moved out of your old folder into FloSync's Removed copies place. They are kept there for 30 days." + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            // A missing file or a root that is not a JSON object is left untouched; malformed JSON
            // throws and is swallowed below, after the text note may already have been added.
            if (File.Exists(json) && JsonNode.Parse(File.ReadAllText(json)) is JsonObject rec)
            {
                // ReadSummary treats the presence of "cleaned" as done, so from then on CanCleanUp
                // is false for this folder.
                rec["cleaned"] = moved;
                rec["cleanedUtc"] = nowUtc.ToString("o", CultureInfo.InvariantCulture);
                File.WriteAllText(json, rec.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The record of the last copy brought in for the folder, or null if there is not one.
    /// </summary>
    public static MyCopySummary? ReadSummary(string listFolder, string folderName)
    {
        try
        {
            var f = JsonFileFor(listFolder, folderName);
            // No record, or a root that is not an object, means there is no summary to show.
            if (!File.Exists(f) || JsonNode.Parse(File.ReadAllText(f)) is not JsonObject o) return null;
            // Missing keys read as 0 or empty; a value of the wrong JSON type makes GetValue
            // throw, and the whole read returns null.
            int I(string k) => o[k]?.GetValue<int>() ?? 0;
            string S(string k) => o[k]?.GetValue<string>() ?? "";
            // If the stored time cannot be parsed, utc stays DateTime.MinValue and is still marked
            // as UTC.
            DateTime.TryParse(S("utc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc);
            return new MyCopySummary(S("folder"), S("user"), S("journal"), S("oldRoot"), S("driveRoot"),
                S("mode"), S("state"), DateTime.SpecifyKind(utc, DateTimeKind.Utc),
                I("same"), I("gotYourName"), I("copiedUp"), I("replaced"), I("setAside"), I("left"), I("pending"),
                S("holdingRoot"), S("list"),
                o["cleaned"] != null, I("cleaned"));
        }
        catch
        {
            return null;
        }
    }
}

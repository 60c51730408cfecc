namespace Syderio.Services.OwnerSetup;

using System.Text.RegularExpressions;

/// <summary>
/// Suggests which level of the scan is the level of projects.
///
/// Most companies file their work as client, then project, then stage, and
/// a careless setup guesses the deepest level. The two it usually gets wrong
/// are the two the staff see every day: their own names and the stage names.
///
/// The tell is repetition. An employee or a stage is one name shared across
/// many parents. A project name is close to an accident.
///
/// So a level gets accepted when at least half of the folders directly below
/// it carry a name that appears under more than one parent. The shallowest
/// such level wins.
/// </summary>
public static class ProjectLevelAdvisor
{
    internal const int MinChildrenForEvidence = 4;
    internal const double MinRepeatShare = 0.5;

    private static readonly Regex LeadingNoise =
        new(@"^[\d\W_]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A name made only of digits and punctuation, such as "2024", would clean down to nothing, so
    /// it keeps its trimmed form rather than collapsing every such folder onto one empty key.
    /// </summary>
    internal static string Normalise(string name)
    {
        // "01 Site Office" and "Site Office" are the same billing thing.
        string cleaned = LeadingNoise.Replace(name.Trim(), "").Trim();
        if (cleaned.Length == 0)
        {
            cleaned = name.Trim();
        }
        return cleaned.ToLowerInvariant();
    }

    /// <summary>
    /// The level that looks like the projects. Level 0 when there is nothing
    /// to look at.
    /// </summary>
    public static int Suggest(ScanTree tree)
    {
        int deepest = tree.MaxLevel;
        if (deepest == 0)
        {
            return 0;
        }

        // The deepest level is never tested, because it has no level below it to count repeats in.
        for (int level = 1; level < deepest; level++)
        {
            IReadOnlyList<ScanNode> folders = tree.Level(level);
            IReadOnlyList<ScanNode> below = tree.Level(level + 1);
            // Fewer than two folders cannot show a name repeating across parents, and fewer than
            // MinChildrenForEvidence below is too little to judge a share, so the level is passed
            // over.
            if (folders.Count < 2 || below.Count < MinChildrenForEvidence)
            {
                continue;
            }

            // For each normalised name, the distinct parents it appears
            // under. The set holds the nodes, not the names, because two
            // folders that share the same parent should count once.
            Dictionary<string, HashSet<ScanNode>> parentsOfName =
                new(StringComparer.Ordinal);
            foreach (ScanNode node in below)
            {
                string key = Normalise(node.Name);
                if (!parentsOfName.TryGetValue(key, out HashSet<ScanNode>? parents))
                {
                    parentsOfName[key] = parents = new HashSet<ScanNode>();
                }
                // A node with no parent adds nothing to its set, so on its own it can never make a
                // name count as repeated.
                if (node.Parent != null)
                {
                    parents.Add(node.Parent);
                }
            }

            // The share of the folders below whose name repeats under more
            // than one parent.
            double share = (double)below.Count(node => parentsOfName[Normalise(node.Name)].Count >= 2) / below.Count;
            if (share >= MinRepeatShare)
            {
                return level;
            }
        }

        // Nothing repeats at all. Fall back to the shallowest level with
        // enough folders to be a list rather than a stray file.
        for (int level = 1; level <= deepest; level++)
        {
            // Three is the smallest count taken as a list here, and levels are tried from the
            // shallowest down.
            if (tree.Level(level).Count >= 3)
            {
                return level;
            }
        }

        // Otherwise the shallowest level with any folder in it.
        for (int level = 1; level <= deepest; level++)
        {
            if (tree.Level(level).Count >= 1)
            {
                return level;
            }
        }

        // Reached only when no level holds a folder at all.
        return 0;
    }
}

namespace Syderio.Modules.Planner.Services;

/// <summary>
/// Translates a project name coming from the Supabase side (the import set) into the
/// name the pastel planner uses. A name is either taken over unchanged, translated to
/// its planner-set successor, or skipped entirely as retired. An unmapped name yields
/// null rather than a guess.
/// </summary>
public static class PlannerProjectMap
{
    /// <summary>Import set names that are already exactly the correct planner-set name.</summary>
    private static readonly HashSet<string> _direct = new(StringComparer.Ordinal)
    {
        "Ai Training", "Beaufort Airport", "Bergrivier - Theron Str",
        "Bergrivier - Velddrif", "Finance", "Knysna - Brenton Sewer",
        "Knysna - Sedgefield", "Kouga - Flood Damage", "MBay - Bartelsfontein Sewer",
        "MBay - Brandwacht Sewer", "MBay - Hartenbos Heuwels Pomp",
        "MBay - Tarka Sewer", "N002-010-2020 Swartklip", "N002-060-2025 Riversdal",
        "N002-178-2017 Ibeka", "N002-178-2020 Dutywa", "N002-250-2018 Edwin Swales",
        "N002-250-2018 M7 Upgrade", "N011-050-2012 Ermelo",
        "Oudtshoorn - Athletic Track", "Personnel", "Project Management",
        "Tenders", "West Cape Schools", "nR037-030-2019 Lydenburg",
        "nR052-030-2020 Rustenburg", "nR061-060-2020 Tsomo", "nX003-054-2019 Cradock",
    };

    /// <summary>Import set names that differ from their planner-set target, either in
    /// case or wording, or entirely - renamed projects whose old name was never a
    /// planner-set project at all.</summary>
    private static readonly Dictionary<string, string> _renamed
        = new(StringComparer.Ordinal)
    {
        ["Admin Prilebex"] = "Admin",
        ["Admin Parallax"] = "Parallax Aero",
        ["Admin Plaas"] = "Boerdery",
        ["Leave / No Work"] = "Leave",
        ["Systems Development"] = "Systems",
        ["Syderio"] = "Systems",
        ["Sage Biz Hub"] = "Admin",
        ["Security"] = "Admin",
        ["Surveying"] = "Parallax Aero",
        ["Flight Planning"] = "Parallax Aero",
        ["Mbay - Schoeman Str Parking"] = "MBay - Schoeman Str Parking",
        ["MBay - Midbrak Sewer"] = "MBay - Midbrak",
        ["Private - Alex Doe"] = "Privates - Alex Doe",
        ["Private - 14 Oak Str - Dry Rot"] = "Privates - 14 Oak Dry Rot",
    };

    /// <summary>Retired projects that are skipped entirely.</summary>
    private static readonly HashSet<string> _skip = new(StringComparer.Ordinal)
    {
        "World Domination",
    };

    /// <summary>True when this Supabase project is retired and should be skipped entirely.</summary>
    public static bool ShouldSkip(string supabaseName) => _skip.Contains(supabaseName);

    /// <summary>The pastel planner name for this Supabase project name, or null if there
    /// is no confident translation. Matching is exact and case-sensitive: a near miss such
    /// as "MBay - Midbrek Sewer" must show up as a count rather than land in the wrong
    /// column while looking right.</summary>
    public static string? MapToSyderioName(string supabaseName)
    {
        // Renames are checked first, so if a name ever appears in both sets the renamed target
        // wins over taking it unchanged.
        if (_renamed.TryGetValue(supabaseName, out var canonical))
            return canonical;
        // Ordinal comparison means a case difference is a miss; "Mbay - Schoeman Str Parking"
        // needs its own rename entry for that reason.
        if (_direct.Contains(supabaseName))
            return supabaseName;
        // Null covers both unknown and retired names; callers check ShouldSkip separately to tell
        // a retired project from an unmapped one.
        return null;
    }

    /// <summary>The reviewed renames: each old name with the planner-set name it became.</summary>
    public static IEnumerable<(string From, string To)> Renames() => _renamed.Select(kv => (kv.Key, kv.Value));

    /// <summary>Every planner-set name this map can produce.</summary>
    public static IEnumerable<string> AllMappedSyderioNames() => _direct.Concat(_renamed.Values).Distinct();
}

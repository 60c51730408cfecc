namespace Syderio.Services.OwnerSetup;

// One booking line the owner can see and edit.
public sealed class BookingRow
{
    public BookingRow(string name, bool ticked, bool locked, bool custom)
    {
        Name = name;
        // A locked booking is always ticked, whatever the default says.
        Ticked = ticked || locked;
        Locked = locked;
        Custom = custom;
    }

    public string Name { get; }
    public bool Ticked { get; internal set; }
    public bool Locked { get; }
    public bool Custom { get; }

    // The folder linked to this booking. Null until the owner sets one.
    public string? FolderLink { get; internal set; }
}

// The bookings step: starts from the shipped default list and lets the owner add their own.
public sealed class BookingsStepModel
{
    private readonly List<BookingRow> _rows;

    public BookingsStepModel(IReadOnlyList<BookingDefault>? defaults = null)
        => _rows = (defaults ?? BookingDefaults.All)
            .Select(d => new BookingRow(d.Name, d.Ticked, d.Locked, false))
            .ToList();

    public IReadOnlyList<BookingRow> Rows => _rows;

    // The owner's own booking. Returns the problem, or null if it was added.
    public string? AddCustom(string name)
    {
        var n = (name ?? "").Trim();
        // The name is checked after trimming, so surrounding spaces neither cause nor hide a
        // problem.
        if (BookingDefaults.NameProblem(n) is { } problem) return problem;
        // Duplicates are matched case-insensitively, against defaults and earlier custom names
        // alike.
        if (_rows.Any(r => string.Equals(r.Name, n, StringComparison.OrdinalIgnoreCase)))
            return "That name is already in the list.";

        // A custom booking starts ticked and can be unticked, since it is never locked.
        _rows.Add(new BookingRow(n, ticked: true, locked: false, custom: true));
        return null;
    }

    public void SetTicked(string name, bool ticked)
    {
        var row = _rows.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        // Unknown names are ignored, and locked rows keep their tick.
        if (row is not null && !row.Locked) row.Ticked = ticked;
    }

    public void SetFolderLink(string name, string folder)
    {
        var row = _rows.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        // A blank folder clears the link rather than storing spaces.
        if (row is not null) row.FolderLink = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();
    }

    public IReadOnlyList<ImportItem> ImportItems()
        => _rows.Where(r => r.Ticked)
            .Select(r => new ImportItem(r.Name, ImportKind.Booking, r.FolderLink))
            .ToList();
}

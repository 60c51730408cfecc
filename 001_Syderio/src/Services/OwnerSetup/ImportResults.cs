namespace Syderio.Services.OwnerSetup
{
    /// <summary>Which book the bring-in partner fills in for this row — this module imports two
    /// different things and never merges them, which is the whole reason this exists.</summary>
    public enum ImportKind { Project, Booking }

    /// <summary>How one row came out.</summary>
    public enum ImportStatus { Created, AlreadyThere, Failed, Skipped }

    /// <summary>Where the company's logo stands, when this page looks. Unavailable is distinct from
    /// None: "your company has no logo" and "the drive didn't answer" lead to different pages.</summary>
    public enum LogoCloudState { Set, None, Unavailable }
}

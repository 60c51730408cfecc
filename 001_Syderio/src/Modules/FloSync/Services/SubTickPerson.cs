namespace Syderio.Modules.FloSync.Services
{
    /// <summary>One PC's part in a folder's surface, already laid out for
    /// the window to draw.</summary>
    public sealed record SubTickPerson(
        string DeviceId, string Name, AccessState State, string Via,
        bool IsThisPc, bool Online, bool Removed)
    {
        /// <summary>Ticked.</summary>
        public bool Has { get { return State == AccessState.Ticked; } }
    }
}

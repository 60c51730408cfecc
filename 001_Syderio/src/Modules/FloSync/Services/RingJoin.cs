/*
 * Declares enumerations for joining folders and for drawing the ring view: join activity and
 * action, link kinds and problems, line styles, lit and path kinds, slot kinds, people filters,
 * folder sources, let-go states and in-place modes.
 */
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services
{
    public enum JoinActivity
    {
        None = 0,
        Recounting = 1,
        Fetching = 2,
        AlmostDone = 3
    }

    public enum JoinAction
    {
        None = 0,
        AddFolder = 1,
        SwitchToSendReceive = 2
    }

    /// <summary>
    /// Folders, junctions and other links are kept apart. Missing is 0, so an unset value reads as
    /// Missing.
    /// </summary>
    public enum LinkKind
    {
        Missing = 0,
        Folder = 1,
        Junction = 2,
        OtherLink = 3,
        File = 4
    }

    public enum LinkProblemKind
    {
        None = 0,
        OriginalMissing = 1,
        OriginalNotAFolder = 2,
        LinkIsFolder = 3,
        LinkPointsElsewhere = 4,
        PathChanged = 5,
        UnsafeLocation = 6
    }

    public enum RingLineStyle
    {
        Normal = 0,
        Paused = 1
    }

    public enum RingLitKind
    {
        Arc = 0,
        Chord = 1,
        Spoke = 2,
        CloudLine = 3,
        CloudTrunk = 4,
        Phone = 5
    }

    /// <summary>
    /// RingPathKind names three path shapes: line, arc and cubic.
    /// </summary>
    public enum RingPathKind
    {
        Line = 0,
        Arc = 1,
        Cubic = 2
    }

    public enum RingSlotKind
    {
        Server = 0,
        Online = 1,
        Offline = 2
    }

    public enum PeopleFilter
    {
        All = 0,
        HasIt = 1,
        DoesNotHaveIt = 2,
        Offline = 3
    }

    public enum FolderSourceKind
    {
        None = 0,
        Syncthing = 1,
        Cloud = 2,
        ThisComputer = 3
    }

    public enum LetGoState
    {
        NotAShare = 0,
        Syncing = 1,
        LetGo = 2
    }

    public enum InPlaceMode
    {
        None = 0,
        Placeholders = 1,
        KeepAll = 2
    }

}

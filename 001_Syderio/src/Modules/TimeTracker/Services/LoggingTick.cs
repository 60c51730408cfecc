/*
 * Declares the choices for how long to stop logging, the states of a logging tick, and the kinds
 * of meeting lane event.
 */
namespace Syderio.Modules.TimeTracker.Services
{
    public enum LoggingStopChoice { Minutes15, Minutes30, Hour1, Hours4, Hours8, UntilTomorrow }
    public enum LoggingTickState { Running, Stopped, TimeUp, Invalid }

    /// <summary>What happened to a meeting lane.</summary>
    public enum MeetingLaneEventKind { Started, Continued, Ended }
}

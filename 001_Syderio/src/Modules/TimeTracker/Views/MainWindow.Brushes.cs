/*
 * Holds the window's shared static data: frozen colour brushes, two fixed time intervals, a list
 * of window-title suffixes, a process-name-to-icon lookup, and small immutable types for AI runs
 * and overlap layout. The brushes and lookups are static readonly, so every MainWindow instance
 * shares one copy and none of them is rebuilt per draw. MeetingPickContext is the only method; it
 * turns a local time range into UTC and asks the workflow audit for capped transition evidence.
 */
using Syderio.Data;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;
using Microsoft.Win32;
using System.IO;
using System.Media;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TimeTracker = Syderio.Modules.TimeTracker;

namespace Syderio.Modules.TimeTracker.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each brush is passed through Freeze before it is stored, so one instance can be shared by
    /// every window and every draw call. Stopped grey has the same RGB as BrushLightGray but is
    /// kept as its own field.
    /// </summary>
    private static readonly SolidColorBrush BrushStoppedGrey = Freeze(new SolidColorBrush(Color.FromRgb(156, 163, 175)));
    private static readonly SolidColorBrush BrushTrackingGreen = Freeze(new SolidColorBrush(Color.FromRgb(46, 204, 113)));
    private static readonly SolidColorBrush BrushStopButton = Freeze(new SolidColorBrush(Color.FromRgb(180, 83, 9)));
    private static readonly SolidColorBrush BrushResumeButton = Freeze(new SolidColorBrush(Color.FromRgb(21, 128, 61)));

    /// <summary>
    /// Fixed five and fifteen minute intervals, kept as TimeSpan values so callers can compare or
    /// add them to times directly.
    /// </summary>
    private static readonly TimeSpan MeetingCalendarRetry = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan InPersonFillInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Colours for the dark timeline, ordered from brightest to dimmest: the hour, half-hour and
    /// five-minute grid lines, then the divider. The now line is red.
    /// </summary>
    private static readonly SolidColorBrush BrushGridHour = Freeze(new SolidColorBrush(Color.FromRgb(90, 90, 120)));
    private static readonly SolidColorBrush BrushGridHalf = Freeze(new SolidColorBrush(Color.FromRgb(68, 68, 94)));
    private static readonly SolidColorBrush BrushGrid5Min = Freeze(new SolidColorBrush(Color.FromRgb(48, 48, 68)));
    private static readonly SolidColorBrush BrushDivider = Freeze(new SolidColorBrush(Color.FromRgb(74, 74, 110)));
    private static readonly SolidColorBrush BrushNowLine = Freeze(new SolidColorBrush(Color.FromRgb(231, 76, 60)));
    private static readonly SolidColorBrush BrushDarkGray = Freeze(new SolidColorBrush(Color.FromRgb(220, 224, 232)));
    private static readonly SolidColorBrush BrushLightGray = Freeze(new SolidColorBrush(Color.FromRgb(156, 163, 175)));
    private static readonly SolidColorBrush BrushSlotBg = Freeze(new SolidColorBrush(Color.FromRgb(42, 42, 62)));
    private static readonly SolidColorBrush BrushSlotBorder = Freeze(new SolidColorBrush(Color.FromRgb(58, 58, 94)));
    private static readonly SolidColorBrush BrushSlotText = Freeze(new SolidColorBrush(Color.FromRgb(208, 212, 220)));
    private static readonly SolidColorBrush BrushUnknownBg = Freeze(new SolidColorBrush(Color.FromRgb(75, 82, 96)));
    private static readonly SolidColorBrush BrushUnknownText = Freeze(new SolidColorBrush(Color.FromRgb(205, 210, 218)));
    private static readonly SolidColorBrush BrushAmber = Freeze(new SolidColorBrush(Color.FromRgb(245, 158, 11)));
    private static readonly SolidColorBrush BrushPrivateWork = Freeze(new SolidColorBrush(Color.FromRgb(96, 92, 128)));
    private static readonly SolidColorBrush BrushBlockTextDark = Freeze(new SolidColorBrush(Color.FromRgb(38, 42, 54)));
    private static readonly SolidColorBrush BrushWhite = Freeze(new SolidColorBrush(Colors.White));
    private static readonly SolidColorBrush BrushOrange = Freeze(new SolidColorBrush(Colors.Orange));
    private static readonly SolidColorBrush BrushLimeGreen = Freeze(new SolidColorBrush(Colors.LimeGreen));
    private static readonly SolidColorBrush BrushRed = Freeze(new SolidColorBrush(Colors.Red));

    private static readonly string[] _windowTitleSuffixes =
    {
        " - Outlook", " - Microsoft Outlook",
        " - Word", " - Microsoft Word",
        " - Excel", " - Microsoft Excel",
        " - PowerPoint", " - Microsoft PowerPoint",
        " - Google Chrome", " - Mozilla Firefox", " - Microsoft\u200B Edge",
        " - File Explorer",
        " - Adobe Acrobat Pro", " - Adobe Acrobat Reader", " - Adobe Acrobat", " - Acrobat Reader",
        " - Foxit Reader", " - Foxit PhantomPDF",
        " - AutoCAD",
        " [Compatibility Mode]",
        " - Notepad", " - Notepad++"
    };

    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "WINWORD" and "winword" both find
    /// "Microsoft-Word-2013-icon.png". A name not listed, such as "notepad", has no entry.
    /// </summary>
    private static readonly Dictionary<string, string> _iconMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["winword"] = "Microsoft-Word-2013-icon.png",
        ["excel"] = "Excel-icon.png",
        ["powerpnt"] = "PowerPoint-icon.png",
        ["acad"] = "Autocad-ws-icon.png",
        ["claude"] = "Claude.png",
        ["whatsapp"] = "whatsapp.png"
    };

    /// <summary>
    /// new DateTimeOffset(DateTime) takes its offset from the value's Kind, so a Local or
    /// Unspecified time gets the machine's offset and a Utc time gets zero. Both ends are then
    /// converted to UTC before the audit read, which is limited by maxLength 2400.
    /// </summary>
    private string MeetingPickContext(DateTime start, DateTime end) =>
        _workflowAudit.ReadTransitionEvidence(new DateTimeOffset(start).ToUniversalTime(), new DateTimeOffset(end).ToUniversalTime(), maxLength: 2400);

    /// <summary>
    /// Copies a TimeBlock's values into get-only properties. Later edits to that block therefore
    /// leave the snapshot unchanged.
    /// </summary>
    private sealed class AiRunBlockSnapshot
    {
        /// <summary>
        /// The constructor is private, so instances come only through From.
        /// </summary>
        private AiRunBlockSnapshot(TimeBlock block)
        {
            StartTime = block.StartTime;
            EndTime = block.EndTime;
            ProjectName = block.ProjectName;
            Confidence = block.Confidence;
            IsIdle = block.IsIdle;
            IsConfirmed = block.IsConfirmed;
        }

        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public string ProjectName { get; }
        public string Confidence { get; }
        public bool IsIdle { get; }
        public bool IsConfirmed { get; }

        public static AiRunBlockSnapshot From(TimeBlock block) => new(block);
    }

    /// <summary>
    /// An immutable start, end and project name triple, with no check that the start comes before
    /// the end.
    /// </summary>
    private sealed class AiRunHighlightSpan
    {
        public AiRunHighlightSpan(DateTime startTime, DateTime endTime, string projectName)
        {
            StartTime = startTime;
            EndTime = endTime;
            ProjectName = projectName;
        }

        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public string ProjectName { get; }
    }

    /// <summary>
    /// A value-type record, so two infos with the same Column and TotalColumns compare equal. For
    /// example, (1, 3) equals another (1, 3).
    /// </summary>
    private record struct OverlapColInfo(int Column, int TotalColumns);
}

using System.Reflection;
using Syderio.Data;
using Syderio.Models;
using Syderio.Modules.Tally.Services;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

/// <summary>ProjectResolver keeps the known project list in statics, so these tests run alone.</summary>
[CollectionDefinition(nameof(TimesheetTests), DisableParallelization = true)]
public sealed class TimesheetCollection { }

[Collection(nameof(TimesheetTests))]
public sealed class TimesheetTests : IDisposable
{
    private const string Day = "2026-12-01";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "syderio-timesheet-" + Guid.NewGuid().ToString("N"));
    private readonly SyderioDatabase _db;

    public TimesheetTests()
    {
        Directory.CreateDirectory(_folder);
        _db = new SyderioDatabase(Path.Combine(_folder, "syderio.db"));
        ProjectResolver.KnownProjects = new[] { "Alpha", "Beta" };
    }

    public void Dispose()
    {
        ProjectResolver.KnownProjects = null;
        ProjectResolver.Learned = null;
        _db.Dispose();
        Directory.Delete(_folder, true);
    }

    private static DateTime At(int hour, int minute, int second = 0) => new(2026, 12, 1, hour, minute, second);

    /// <summary>The capture with the project root the timesheet window loads into its resolver.</summary>
    private ActivityTracker Tracker()
    {
        _db.AddProjectRoot(@"C:\Projects", "Projects", null, "extract");
        var tracker = new ActivityTracker(new ProjectResolver());
        tracker.Resolver.LoadRoots(_db.GetProjectRoots());
        return tracker;
    }

    /// <summary>Captures every <paramref name="stepSeconds"/> from <paramref name="from"/>, stored as the capture tick stores them.</summary>
    private void Capture(ActivityTracker tracker, DateTime from, int count, int stepSeconds, string process, string title, string detail)
    {
        for (int i = 0; i < count; i++)
            _db.InsertActivity(tracker.Resolve(from.AddSeconds(i * stepSeconds), process, title, detail));
    }

    /// <summary>The signed-in person's TimesheetSync with its local data under the test folder.</summary>
    private TimesheetSync Sync() => (TimesheetSync)Activator.CreateInstance(typeof(TimesheetSync),
        BindingFlags.NonPublic | BindingFlags.Instance, null,
        new object[] { Path.Combine(_folder, "shared"), "Anna", "anna@test", Path.Combine(_folder, "cache"), Path.Combine(_folder, "local") },
        null)!;

    [Fact]
    public void CapturedWindowsAndFilesBecomeTheDaysSlots()
    {
        var tracker = Tracker();
        Capture(tracker, At(9, 0), 10, 30, "WINWORD", "Plan.docx - Word", @"C:\Projects\Alpha\Plan.docx");
        Capture(tracker, At(9, 5), 10, 30, "EXCEL", "Costs.xlsx - Excel", @"C:\Projects\Beta\Costs.xlsx");
        Capture(tracker, At(9, 10), 10, 30, "notepad", "notes.txt - Notepad", "notes.txt - Notepad");
        _db.InsertActivity(ActivityTracker.IdleRecord(At(9, 20)));

        var blocks = new BlockManager(_db).RebuildBlocks(Day);

        Assert.Equal(new (string?, DateTime, DateTime, string)[]
            {
                ("Alpha", At(9, 0), At(9, 5), "Auto"),
                ("Beta", At(9, 5), At(9, 10), "Auto"),
                (null, At(9, 10), At(9, 15), "Unknown"),
            },
            blocks.Select(b => (b.ProjectName, b.StartTime, b.EndTime, b.Confidence)));
    }

    [Fact]
    public void AppWindowsAreStoredInTheFormsTheirReadersParseAndReachTheProjectsLearnedForThem()
    {
        var tracker = Tracker();
        var learned = ProjectResolver.Learned = new AllocationMemory(_db);
        learned.Learn("Teams", "Site walk", "Alpha");
        learned.Learn("Outlook", "Tender 12", "Beta");
        learned.Learn("Outlook", "subj:Levels check", "Alpha");
        learned.LearnChatProject("ChatGPT", "Drainage", "Beta");
        void Take(int minute, string process, string title, CaptureReading reading)
            => _db.InsertActivity(tracker.Resolve(At(9, minute), process, title, reading));

        Take(0, "ms-teams", "Chat | Site walk | Microsoft Teams", new CaptureReading());
        Take(1, "OUTLOOK", "RE: Levels - Message (HTML)", new CaptureReading(
            OutlookItem: "Outlook mode: read\nFolder: Tender 12\nSubject: RE: Levels\nFrom: Jo Smith\n\nSee the levels."));
        Take(2, "olk", "Levels check - jo@contoso.com - Outlook", new CaptureReading());
        Take(3, "ChatGPT", "ChatGPT", new CaptureReading(ChatHeader: new[] { "Project: Drainage", "Outfall levels", "Chat actions" }));
        Take(4, "chrome", "Levels.xlsx - Google Chrome",
            new CaptureReading(Address: "contoso.sharepoint.com/sites/Work/Shared%20Documents/Alpha/Levels.xlsx?web=1"));

        Assert.Equal(new (string, string?, string)[]
            {
                ("[Teams] Chat | Site walk | Microsoft Teams", "Alpha", "Learned"),
                ("[Outlook] Tender 12 — RE: Levels — Jo Smith", "Beta", "Learned"),
                ("[olk] Levels check", "Alpha", "Learned"),
                ("[ChatGPT] Drainage — Outfall levels", "Beta", "Learned"),
                ("https://contoso.sharepoint.com/sites/Work/Shared Documents/Alpha/Levels.xlsx", "Alpha", "Auto"),
            },
            _db.GetActivitiesForDate(Day).Select(a => (a.Detail, a.ProjectName, a.Confidence)));
    }

    [Fact]
    public void AChatsHeaderAndCleanedMessagesAreKeptForTheAllocatorOnceEachTimeTheyChangeExceptForAPrivateChat()
    {
        var tracker = Tracker();
        ConversationExclusions.Add(_db, "Secret plan");
        var said = new[] { "Check https://example.com/levels please", "Ring 0821234567 or jo@contoso.com", "Check https://example.com/old please" };
        foreach (var (minute, title, messages) in new[]
                 {
                     (0, "Outfall levels", said), (1, "Secret plan", said), (2, "Outfall levels", said),
                     (3, "Outfall levels", said.Append("Size the culvert").ToArray()),
                 })
        {
            var reading = new CaptureReading(ChatHeader: new[] { "Project: Drainage", title, "Chat actions" }, ChatMessages: messages);
            var record = tracker.Resolve(At(9, minute), "ChatGPT", "ChatGPT", reading);
            _db.InsertActivity(record);
            ActivityTracker.KeepConversation(_db, record, reading);
        }

        var kept = _db.GetConversationEvidenceForDate(Day);
        Assert.Equal(new[] { At(9, 0), At(9, 3) }, kept.Select(row => row.Timestamp));
        Assert.Equal(("ChatGPT", "ChatGPT", "Drainage", "Drainage — Outfall levels"),
            (kept[0].ProcessName, kept[0].AppTag, kept[0].ProjectChip, kept[0].ChatTitle));
        Assert.Equal(new[] { "Check [link] please", "Ring [number] or [email]" }, kept[0].UserMessages);

        // Marking the chat private lists it under the name its candidate gives, and the purge by
        // that name clears everything kept of it.
        var chat = PrivateWork.CandidatesOf(_db.GetActivitiesForDate(Day)).Select(c => c.ChatTitle).First(t => t != null)!;
        Assert.True(ConversationExclusions.Add(_db, chat));
        Assert.Equal(2, _db.DeleteConversationEvidenceForChat(chat));
    }

    [Fact]
    public void AllocatedBlocksAreTotalledInTheReport()
    {
        _db.InsertBlock(new TimeBlock { Date = Day, StartTime = At(9, 0), EndTime = At(10, 0), ProjectName = "Alpha", Confidence = "Auto" });
        _db.InsertBlock(new TimeBlock { Date = Day, StartTime = At(10, 0), EndTime = At(10, 30), Confidence = "Unknown" });
        _db.InsertBlock(new TimeBlock
        {
            Date = Day, StartTime = At(17, 0), EndTime = At(19, 0), ProjectName = "Beta", Confidence = "Manual",
            IsConfirmed = true, IsAdditionalTime = true, AdditionalTimePercent = 50,
        });
        // The user puts the unallocated half hour on Beta, as the block editor saves it.
        var open = _db.GetBlocksForDate(Day).Single(b => b.ProjectName == null);
        long oldId = open.Id;
        (open.Id, open.ProjectName, open.Confidence, open.IsConfirmed) = (0, "Beta", "Manual", true);
        _db.ReplaceBlock(oldId, open, new TimeBlockMutationContext("manual_pick", "user", null, "manual_pick", Day));

        var sync = Sync();
        Assert.True(sync.SyncDayToCsv(Day, _db.GetBlocksForDate(Day).Where(b => !b.IsIdle).ToList()));
        var entries = sync.GetTimeEntries("Anna", At(0, 0), At(0, 0));

        Assert.Equal(new[] { ("Alpha", 1.0), ("Beta", 0.5), ("Beta", 2.0) }, entries.Select(e => (e.Project, e.Hours)));
        Assert.Equal((2.5, 1.0, 3.5), ReportHours.Split(entries));
    }

    [Fact]
    public void TallyTotalsTheDayByProjectWithTimesheetDecisionsWinning()
    {
        var tracker = Tracker();
        Capture(tracker, At(9, 0), 6, 10, "WINWORD", "Plan.docx - Word", @"C:\Projects\Alpha\Plan.docx");
        Capture(tracker, At(9, 1), 3, 10, "notepad", "notes.txt - Notepad", "notes.txt - Notepad");
        for (int i = 0; i < 6; i++) _db.InsertActivity(ActivityTracker.IdleRecord(At(9, 1, 30).AddSeconds(i * 10)));
        // Alpha work inside a block the user booked to Beta counts for Beta.
        Capture(tracker, At(9, 3, 0), 6, 10, "WINWORD", "Plan.docx - Word", @"C:\Projects\Alpha\Plan.docx");
        _db.InsertBlock(new TimeBlock { Date = Day, StartTime = At(9, 3), EndTime = At(9, 4), ProjectName = "Beta", Confidence = "Manual", IsConfirmed = true });

        var day = new TallyDataService(_db).Load(At(0, 0));

        Assert.Equal(new[] { ("Alpha", 1.0), ("Idle", 1.0), ("Beta", 1.0), ("Unallocated", 0.5) },
            day.Projects.Select(p => (p.Name, Math.Round(p.Hours * 60, 6))));
        Assert.Equal((3.5, 2.0, 0.5, 1.0), (Math.Round(day.TotalHours * 60, 6), Math.Round(day.AllocatedHours * 60, 6),
            Math.Round(day.UnallocatedHours * 60, 6), Math.Round(day.IdleHours * 60, 6)));
    }

    [Fact]
    public void ARebuildKeepsConfirmedBlocksAndClearsProjectsNoLongerInTheList()
    {
        Capture(Tracker(), At(9, 0), 10, 30, "WINWORD", "Plan.docx - Word", @"C:\Projects\Alpha\Plan.docx");
        // Rows stored under a project that has since left the list.
        for (int i = 0; i < 10; i++)
            _db.InsertActivity(new ActivityRecord { Timestamp = At(9, 5).AddSeconds(i * 30), Date = Day, ProcessName = "EXCEL",
                WindowTitle = "Old.xlsx - Excel", Detail = @"C:\Old\Old.xlsx", ProjectName = "Gamma", Confidence = "Auto" });
        _db.InsertBlock(new TimeBlock { Date = Day, StartTime = At(9, 2), EndTime = At(9, 3), ProjectName = "Beta", Confidence = "Manual", IsConfirmed = true });
        var manager = new BlockManager(_db);
        manager.SetValidProjects(new[] { "Alpha", "Beta" });

        var blocks = manager.RebuildBlocks(Day);

        Assert.Equal(new (string?, DateTime, DateTime, bool)[]
            {
                ("Alpha", At(9, 0), At(9, 2), false), ("Beta", At(9, 2), At(9, 3), true),
                ("Alpha", At(9, 3), At(9, 5), false), (null, At(9, 5), At(9, 10), false),
            },
            blocks.Select(b => (b.ProjectName, b.StartTime, b.EndTime, b.IsConfirmed)));
    }

    [Fact]
    public void UnallocatedTimeIsReadApartAndABadRowFailsTheWholeMonth()
    {
        _db.InsertBlock(new TimeBlock { Date = Day, StartTime = At(9, 0), EndTime = At(10, 0), ProjectName = "Alpha", Confidence = "Auto" });
        _db.InsertBlock(new TimeBlock { Date = Day, StartTime = At(10, 0), EndTime = At(10, 30), Confidence = "Unknown" });
        var sync = Sync();
        sync.SyncDayToCsv(Day, _db.GetBlocksForDate(Day));

        var booked = Assert.Single(sync.GetTimeEntries("Anna", At(0, 0), At(0, 0)));
        Assert.Equal(("Alpha", 1.0), (booked.Project, booked.Hours));
        var open = Assert.Single(sync.GetUnallocatedEntries("Anna", At(0, 0), At(0, 0)));
        Assert.Equal(("Unallocated", "10:00", "10:30"), (open.Project, open.Start, open.End));

        File.AppendAllText(Path.Combine(_folder, "local", "Personel", "Anna", "2026-12.csv"), "2026-12-02,9h00,10:00,Alpha,,Auto\n");
        Assert.False(sync.TryGetTimeEntries("Anna", At(0, 0), At(0, 0), out var entries, out var error));
        Assert.Empty(entries);
        Assert.Equal("The timesheet file 2026-12.csv has a malformed row 4: invalid start time '9h00'.", error);
    }

    [Fact]
    public void StaffTakenOffTheRosterStayOffWhenItIsLoadedAgain()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "shared", "Global"));
        var sync = Sync();
        static EmployeeInfo Person(string name) => new() { Name = name, Email = name.ToLowerInvariant() + "@test", Department = "Engineering", Role = "Engineer" };
        sync.SaveEmployees(new[] { "Anna", "Ben", "Cara", "Dan" }.Select(Person).ToList());
        sync.ReloadSharedData("roster saved");

        sync.SaveEmployees(new List<EmployeeInfo> { Person("Anna") });
        sync.ReloadSharedData("roster saved");

        Assert.Equal(new[] { "Anna" }, sync.GetAllEmployees().Select(e => e.Name));
    }

    [Fact]
    public void AnOpenSoundRecorderCountsAsARecordedMeetingOnlyWhileItHoldsTheMicrophone()
    {
        // Teams holds the microphone the whole time it is signed in.
        var idle = new Syderio.Modules.AiAssistant.Services.MeetingProbe(true, false, new[] { "ms-teams" },
            new[] { new Syderio.Modules.AiAssistant.Services.MeetingWindowInfo("ApplicationFrameHost", "Sound Recorder") });
        Assert.Null(MeetingPresenceRule.Evaluate(idle, At(9, 0)));

        var recording = idle with { DeviceUsers = new[] { "ms-teams", "Microsoft.WindowsSoundRecorder", "SoundRec" } };
        Assert.Equal(MeetingPresenceRule.SoundRecorderApp, MeetingPresenceRule.Evaluate(recording, At(9, 0))?.App);
    }

    [Fact]
    public async Task ANewPcSeedsItsTimesheetFromTheCloudsTimeEntries()
    {
        Guid user = Guid.NewGuid(), alpha = Guid.NewGuid();
        var cloud = new CloudReplies(path => path switch
        {
            "/rest/v1/projects" => $"[{{\"id\":\"{alpha}\",\"name\":\"Alpha\"}}]",
            "/rest/v1/time_entries" => $"[{{\"entry_date\":\"2026-11-30\",\"start_time\":\"08:00:00\",\"end_time\":\"12:00:00\",\"project_id\":\"{alpha}\","
                + "\"description\":\"Design\",\"confidence\":\"Manual\",\"is_additional_work\":true,\"additional_pct\":50}]",
            _ => "[]",
        });
        using var supabase = await cloud.SignedIn(_db, user);
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var projects = new Syderio.Modules.Invoice.Services.ProjectNameLookup(supabase);
        await projects.PreloadAsync();
        var sync = Sync();

        await sync.SeedLocalFromCloudAsync(supabase, projects);

        Assert.Equal(new Uri(SupabaseClient.SupabaseUrl).Host, cloud.Seen.Single(s => s.Uri.AbsolutePath == "/rest/v1/time_entries").Uri.Host);
        var entry = Assert.Single(sync.GetTimeEntries("Anna", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)));
        Assert.Equal(("Alpha", "08:00", "12:00", "Design", 4.0, 2.0), (entry.Project, entry.Start, entry.End, entry.Description, entry.Hours, ReportHours.Additional(entry)));
    }
}

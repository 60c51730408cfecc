using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using Syderio.Data;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public class AssistantTests
{
    private static SlotBuckets Slot(bool trial, params SlotCountedActivity[] counted) => new()
    {
        SlotMinutes = 30, Closed = true, AiGreenTrial = trial, Counted = counted,
    };

    [Fact]
    public void SlotColourIsGreenOkWithAiMinutesRulesOnlyWhenAllHardAndHeldAmberOnTrial()
    {
        var rule = new SlotCountedActivity("0:rule", "Alpha", true, 20);
        var ai = new SlotCountedActivity("1:cand", "Alpha", false, 6);
        var other = new SlotCountedActivity("2:rule", "Beta", true, 2);

        var withAi = SlotColourPolicy.Evaluate(Slot(false, rule, ai, other));
        Assert.Equal(SlotColourReason.GreenOk, withAi.Reason);
        Assert.Equal("Alpha", withAi.Winner);
        Assert.Equal(6, withAi.WinnerSoftMinutes, 3);

        Assert.Equal(SlotColourReason.GreenRulesOnly, SlotColourPolicy.Evaluate(Slot(true, rule, other)).Reason);

        var trial = SlotColourPolicy.Evaluate(Slot(true, rule, ai, other));
        Assert.Equal(SlotColourReason.AmberTrialAi, trial.Reason);
        Assert.Equal(SlotColourReason.GreenOk, trial.WouldBeReason);
        Assert.False(trial.IsGreen);
    }

    [Fact]
    public void FilingTemplatePurposesMatchTheFoldersOfAnExistingProject()
    {
        var root = Directory.CreateTempSubdirectory("filing").FullName;
        try
        {
            foreach (var dir in new[] { "0. Correspondence", "Minutes", "Reports & Documents", "Site Photos", "Old/Drawings", ".git" })
                Directory.CreateDirectory(Path.Combine(root, dir));
            var purposes = StarterTemplates.Generic().Folders.Where(f => f.Purpose != null).Select(f => f.Purpose!);

            var matched = FuzzyPurposeMatcher.Match(root, purposes).ToDictionary(r => r.Purpose);

            Assert.Equal(("0. Correspondence", 0.9), (matched["emails"].RelativePath, matched["emails"].Score));
            Assert.Equal(("Minutes", 0.9), (matched["meetings"].RelativePath, matched["meetings"].Score));
            Assert.Equal(("Reports & Documents", 0.8), (matched["reports"].RelativePath, matched["reports"].Score));
            Assert.Equal(("Old/Drawings", 1.0), (matched["drawings"].RelativePath, matched["drawings"].Score));
            Assert.Equal(("Site Photos", 1.0), (matched["photos_site"].RelativePath, matched["photos_site"].Score));
            Assert.Null(matched["invoices"].RelativePath);
            Assert.Null(matched["diary"].Score);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void FloIndexKeepsTheLastCompleteScanAndItsRunState()
    {
        var dir = Directory.CreateTempSubdirectory("floindex").FullName;
        try
        {
            var index = new FloIndexRepository(Path.Combine(dir, "flo-index.sqlite"));
            FloIndexedFile File(string rel, int day) => new()
            {
                ProjectName = "Alpha", FullPath = @"Q:\Alpha\" + rel.Replace('/', '\\'), RelativePath = rel,
                SizeBytes = 10, ModifiedAt = new DateTime(2026, 3, day, 0, 0, 0, DateTimeKind.Utc), Extension = "pdf",
            };

            Assert.Equal(2, index.ReplaceFiles("Alpha", new[] { File("a/Report.pdf", 1), File("b/Plan.pdf", 5) }));
            index.RecordRun("Alpha", 2, 2, 40, null);
            index.RecordFailedAttempt("Alpha", 10, "share offline");

            var files = index.ReadFilesWithStatus("alpha");
            Assert.True(files.Success);
            Assert.Equal(new[] { "b/Plan.pdf", "a/Report.pdf" }, files.Items.Select(f => f.RelativePath));
            Assert.Equal("a/Report.pdf", Assert.Single(index.FindFilesByName("report.pdf", 5)).RelativePath);
            Assert.Equal(new[] { "Alpha" }, index.ReadIndexedProjectsWithStatus().Items);
            var state = index.GetDetailedState("Alpha");
            Assert.NotNull(state.LastSuccessfulRun);
            Assert.Equal("share offline", state.LastAttemptError);
            Assert.Null(index.GetDetailedState("Beta").LastSuccessfulRun);
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void MeetingLanesAreReadInSegmentOrderAndMixedIntoOneTranscriptionCopy()
    {
        var dir = Directory.CreateTempSubdirectory("meeting").FullName;
        try
        {
            void Wav(string name, int rate, int channels, double seconds)
            {
                using var writer = new NAudio.Wave.WaveFileWriter(Path.Combine(dir, name), new NAudio.Wave.WaveFormat(rate, 16, channels));
                var bytes = new byte[(int)(rate * seconds) * channels * 2];
                for (int i = 0; i < bytes.Length; i += 2) bytes[i + 1] = (byte)(i % 64);
                writer.Write(bytes, 0, bytes.Length);
            }
            Wav("microphone.wav", 16000, 1, 1.0);
            Wav("microphone-2.wav", 44100, 2, 1.0);
            Wav("system-audio.wav", 48000, 2, 2.5);
            Wav("system-audio-3.wav", 48000, 2, 0.5);

            Assert.True(DesktopMeetingRecorder.TryGetOrderedCaptureSegmentPaths(dir, "microphone.wav", out var mic, out _));
            Assert.Equal(new[] { "microphone.wav", "microphone-2.wav" }, mic.Select(Path.GetFileName));
            Assert.False(DesktopMeetingRecorder.TryGetOrderedCaptureSegmentPaths(dir, "system-audio.wav", out _, out var gap));
            Assert.Equal("Segment 2 of system-audio.wav is missing.", gap);

            var output = Path.Combine(dir, "transcription-16khz-mono.wav");
            var mixed = DesktopMeetingRecorder.CreateAndCommitCombinedMix(mic, new[] { Path.Combine(dir, "system-audio.wav") }, output);
            Assert.InRange(mixed.TotalSeconds, 2.45, 2.55);
            Assert.Equal(mixed, DesktopMeetingRecorder.ValidateCombinedMix(output, TimeSpan.FromSeconds(2.5)));
            Assert.Throws<InvalidDataException>(() => DesktopMeetingRecorder.ValidateCombinedMix(output, TimeSpan.FromSeconds(4)));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>Answers the transcription requests and keeps their bodies; the rest goes on to the cloud.</summary>
    private sealed class Transcriber : DelegatingHandler
    {
        public readonly List<string> Requests = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/claude"))
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("""
                        {"stop_reason":"end_turn","content":[{"type":"text","text":"{\"title\":\"Harbour wall summary\",\"sections\":[{\"heading\":\"DECISIONS\",\"body\":\"- The slab is poured on Monday.\"}]}"}]}
                        """),
                };
            if (!request.RequestUri!.AbsolutePath.EndsWith("/transcribe"))
                return await base.SendAsync(request, ct);
            Requests.Add(await request.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""
                    {"text":"We pour the slab on Monday. Agreed.","segments":[
                     {"start":0.2,"end":1.0,"speaker":"A","text":"We pour the slab on Monday."},
                     {"start":1.1,"end":1.9,"speaker":"B","text":"Agreed."}]}
                    """),
            };
        }
    }

    /// <summary>The formal minutes' three AI passes, answered in turn through the minutes service's own seam.</summary>
    public class MinutesAi : DispatchProxy
    {
        public readonly List<string> Prompts = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Prompts.Add((string)args![1]!);
            return Task.FromResult(args[0]!.ToString() switch
            {
                "Evidence" => """
                    {"entries":[{"id":"W001-E001","kind":"Decision","speaker":"Anna Smit","statement":"The slab is poured on Monday.","segment_ids":["S0001","S0002"]}],"excluded":[]}
                    """,
                "Draft" => """
                    {"title":"Harbour wall - Progress meeting 1","items":[
                     {"id":"D001","section":"ATTENDANCE","text":"Anna Smit","source_kind":"Participant","source_id":"P0001"},
                     {"id":"D002","section":"DECISIONS","text":"Anna Smit and Ben Botha agreed to pour the slab on Monday.","source_kind":"Evidence","source_id":"W001-E001"}]}
                    """,
                _ => """{"accepted":true,"issues":[],"covered_evidence_ids":["W001-E001"]}""",
            });
        }
    }

    [Fact]
    public async Task RecordedLanesGoThroughTheSessionStoreToASavedTranscriptAndAMinutesDraft()
    {
        var folder = Directory.CreateTempSubdirectory("meeting-chain").FullName;
        try
        {
            var cloud = new CloudFake();
            var transcriber = new Transcriber { InnerHandler = cloud };
            var supabase = cloud.Client(new SyderioDatabase(Path.Combine(folder, "s.db")));
            typeof(SupabaseClient).GetProperty("HttpHandlerOverride", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(supabase, transcriber);
            await supabase.InitializeAsync();
            Assert.True((await supabase.SignInAsync("site@test", "pw")).success);
            Guid project = Guid.NewGuid(), shared = Guid.NewGuid();
            using var _ = CloudFake.Tenant(Guid.NewGuid());
            var released = new List<JsonNode?>();
            cloud.Rpc = (name, body) =>
            {
                if (name == "release_shared_meeting_recording") released.Add(body);
                return null;
            };

            // The session as the coordinator opens it and the recorder leaves it: the microphone
            // lane in two segments, the computer audio as the output device's float stereo.
            var store = new MeetingRecordingSessionStore(Path.Combine(folder, "pending"));
            var session = Path.Combine(store.RootDirectory, "20260314_093000_" + Guid.NewGuid().ToString("N"));
            store.SaveMetadata(session, new MeetingRecordingSessionMetadata
            {
                Source = "Teams meeting", StartedUtc = new DateTimeOffset(2026, 3, 14, 9, 30, 0, TimeSpan.Zero),
                MeetingDate = new DateTime(2026, 3, 14), Status = MeetingRecordingSessionStatus.Recording,
            });
            void Lane(string name, NAudio.Wave.WaveFormat format, double seconds)
            {
                using var writer = new NAudio.Wave.WaveFileWriter(Path.Combine(session, name), format);
                var samples = Enumerable.Range(0, (int)(format.SampleRate * seconds) * format.Channels)
                    .Select(i => (float)Math.Sin(i / 20.0) * 0.3f).ToArray();
                writer.WriteSamples(samples, 0, samples.Length);
            }
            Lane("microphone.wav", new NAudio.Wave.WaveFormat(44100, 16, 1), 1.0);
            Lane("microphone-2.wav", new NAudio.Wave.WaveFormat(44100, 16, 1), 1.0);
            Lane("system-audio.wav", new NAudio.Wave.WaveFormatExtensible(48000, 32, 2), 2.0);

            var recording = DesktopMeetingRecorder.CommitSessionMix(session);
            Assert.True(store.TryBuildRecordingResult(session, out var scanned, out var issue), issue);
            Assert.Equal(recording.TranscriptionWavPath, scanned!.TranscriptionWavPath);
            Assert.InRange(recording.Duration.TotalSeconds, 1.95, 2.05);

            // What the plan window hands on: the project, the outputs chosen and the claim won.
            var metadata = store.LoadMetadata(session)! with
            {
                Status = MeetingRecordingSessionStatus.Processing, ProjectId = project, Project = "Harbour wall",
                OutputSelection = new MeetingOutputSelection(true, true, true, false),
                SpeakerNames = new(StringComparer.OrdinalIgnoreCase) { ["Speaker A"] = "Anna Smit", ["Speaker B"] = "Ben Botha" },
            };
            store.SaveMetadata(recording, metadata);
            var claim = new SharedMeetingProcessingClaim(true, shared, 7, cloud.UserId, "Anna", "PC", null, "processing");
            var plan = new MeetingRecordingPlanResult(recording, metadata, new MeetingSharedProcessingContext(
                new SharedMeetingRecording { Id = shared, ProjectId = project }, claim, new MeetingSharedRecordingService(supabase), true));
            var api = (SyderioApiClient)Activator.CreateInstance(typeof(SyderioApiClient),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { transcriber, supabase }, null)!;
            var gateway = DispatchProxy.Create(typeof(MeetingMinutesService).Assembly
                .GetType("Syderio.Modules.AiAssistant.Services.IMeetingMinutesAiGateway")!, typeof(MinutesAi));
            var minutes = (MeetingMinutesService)Activator.CreateInstance(typeof(MeetingMinutesService),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { gateway }, null)!;
            typeof(MeetingMinutesService).GetProperty("SummaryApi", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(minutes, api);

            var done = await MeetingRecordingProcessingService.ProcessAsync(store, plan, false,
                Path.Combine(folder, "Meetings"), api, minutes, CancellationToken.None);

            Assert.Equal((MeetingRecordingSessionStatus.DraftReady, ""), (done.Status, done.Error));
            var request = Assert.Single(transcriber.Requests);
            Assert.Contains("gpt-4o-transcribe-diarize", request);
            Assert.Contains("diarized_json", request);
            var transcript = store.LoadTranscript(recording)!;
            Assert.Equal("[00:00] Speaker A: We pour the slab on Monday.\n[00:01] Speaker B: Agreed.\n", transcript.FormattedTranscript);
            Assert.Contains("S0001 [00:00] Anna Smit: We pour the slab on Monday.", ((MinutesAi)gateway).Prompts[0]);
            var saved = store.LoadMetadata(session)!;
            Assert.Equal((MeetingRecordingSessionStatus.DraftReady, done.AudioIdentity), (saved.Status, saved.AudioIdentity));
            Assert.False(string.IsNullOrEmpty(saved.AudioIdentity));
            var draft = saved.CurrentDraft;
            Assert.Equal("2026-03-14 - Minutes of meeting 1 - Progress meeting.docx", draft.SuggestedFileName);
            Assert.Equal(new FileInfo(draft.DraftPath).Length, draft.DraftFileLength);
            Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(draft.DraftPath))), draft.DraftSha256);
            File.Delete(draft.DraftPath);
            Assert.Equal(7, (long)Assert.Single(released)!["p_fencing_token"]!);

            // With a speaker left unnamed the minutes stop, and the summary chosen beside them is still drafted.
            var again = await MeetingRecordingProcessingService.ProcessAsync(store, plan with
            {
                Metadata = saved with
                {
                    OutputSelection = new MeetingOutputSelection(true, true, true, true),
                    SpeakerNames = new(StringComparer.OrdinalIgnoreCase) { ["Speaker A"] = "Anna Smit" },
                },
            }, false, Path.Combine(folder, "Meetings"), api, minutes, CancellationToken.None);
            Assert.Equal(MeetingRecordingSessionStatus.NeedsAttention, again.Status);
            Assert.StartsWith("Name every speaker before Flo drafts formal minutes. Still unnamed: Speaker B", again.Error);
            var summary = store.LoadMetadata(session)!.CurrentSummaryDraft;
            Assert.NotNull(summary);
            Assert.Equal("2026-03-14 - Progress meeting - Summary - Progress meeting.docx", summary.SuggestedFileName);
            File.Delete(summary.DraftPath);
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }
}

using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;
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
}

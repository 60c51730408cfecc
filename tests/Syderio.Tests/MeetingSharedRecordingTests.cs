using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Syderio.Data;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public class MeetingSharedRecordingTests
{
    /// <summary>Keeps the storage requests; every other request goes on to the cloud.</summary>
    private sealed class Storage : DelegatingHandler
    {
        public readonly List<(string Path, byte[] Bytes)> Uploads = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (!request.RequestUri!.AbsolutePath.StartsWith("/storage/v1/object/"))
                return await base.SendAsync(request, ct);
            Uploads.Add((request.RequestUri.AbsolutePath, await request.Content!.ReadAsByteArrayAsync(ct)));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") };
        }
    }

    [Fact]
    public async Task RecordingIsUploadedOnceAndARetryWithTheSameIdGetsTheSameSharedRow()
    {
        var cloud = new CloudFake();
        var storage = new Storage { InnerHandler = cloud };
        var folder = Directory.CreateTempSubdirectory().FullName;
        var supabase = cloud.Client(new SyderioDatabase(Path.Combine(folder, "s.db")));
        typeof(SupabaseClient).GetProperty("HttpHandlerOverride", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(supabase, storage);
        await supabase.InitializeAsync();
        Assert.True((await supabase.SignInAsync("site@test", "pw")).success);
        Guid tenant = Guid.NewGuid(), project = Guid.NewGuid(), shared = Guid.NewGuid();
        using var _ = CloudFake.Tenant(tenant);
        cloud.Rows("projects").Add(new JsonObject { ["id"] = project.ToString(), ["name"] = "Harbour wall" });
        var audio = Path.Combine(folder, "combined-recording.ogg");
        File.WriteAllBytes(audio, Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray());
        var service = new MeetingSharedRecordingService(supabase);
        var selection = new MeetingOutputSelection(true, false, true, false);
        var metadata = JsonSerializer.SerializeToElement(new { shared_session_id = shared });

        var first = await service.CreateAndUploadAsync(project, shared, audio, selection, metadata, null, CancellationToken.None);
        var again = await service.CreateAndUploadAsync(project, shared, audio, selection, metadata, null, CancellationToken.None);

        var upload = Assert.Single(storage.Uploads);
        Assert.Equal($"/storage/v1/object/meeting-recordings/{tenant}/{project}/{shared}/combined-recording.ogg", upload.Path);
        Assert.Equal(File.ReadAllBytes(audio), upload.Bytes);
        Assert.Equal("ready", (string?)Assert.Single(cloud.Rows("shared_meeting_recordings"))["status"]);
        Assert.Equal((shared, project, tenant, "Harbour wall", 100_000L, true, false, true, false),
            (first.Id, first.ProjectId, first.TenantId, first.ProjectName, first.AudioBytes,
             first.KeepRecording, first.KeepTranscript, first.KeepMinutes, first.KeepSummary));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(upload.Bytes)).ToLowerInvariant(), first.AudioSha256);
        Assert.Equal(shared, first.Metadata.GetProperty("shared_session_id").GetGuid());
        Assert.NotNull(first.UploadedAt);
        Assert.Equal((first.Id, first.UploadedAt, first.StoragePath), (again.Id, again.UploadedAt, again.StoragePath));
    }

    [Fact]
    public void AFiledOutputPassesTheCompletionCheckWhenTheMeetingsFolderEndsInASeparator()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var minutes = Path.Combine(folder, "2026-03-02 - Minutes of meeting 1 - Harbour wall.docx");
        File.WriteAllBytes(minutes, Enumerable.Range(0, 2_000).Select(i => (byte)i).ToArray());
        var selection = new MeetingOutputSelection(false, false, true, false);
        var receipt = MeetingSharedCompletionReceiptBuilder.Build(MeetingOutputPlanningService.Create(selection, Guid.NewGuid()),
            new[] { new MeetingSelectedOutputReceipt(MeetingOutputArtifact.Minutes, minutes, 2_000, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(minutes)))) });

        var verified = Assert.Single(MeetingSharedCompletionFileVerifier.Verify(receipt, selection, folder + Path.DirectorySeparatorChar));

        Assert.Equal((MeetingOutputArtifact.Minutes, minutes, 2_000L), (verified.Artifact, verified.FinalPath, verified.FileLength));
    }
}

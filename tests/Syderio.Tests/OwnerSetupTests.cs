using Syderio.Services.OwnerSetup;
using Xunit;

namespace Syderio.Tests;

public class OwnerSetupTests
{
    private static readonly Guid Tenant = Guid.Parse("11111111-2222-3333-4444-555555555555");

    private sealed class Local : IOwnerSetupLocal
    {
        public readonly List<string> Projects = new() { "Admin" };
        public readonly List<string> Removed = new();
        public IReadOnlyList<LocalAddOutcome> AddProjects(IReadOnlyList<LocalProjectRow> rows) =>
            rows.Select((r, i) =>
            {
                bool existed = Projects.Contains(r.Name);
                if (!existed) Projects.Add(r.Name);
                return new LocalAddOutcome(r.Name, i + 1, existed);
            }).ToList();
        public void RemoveProject(int id, string name) { Projects.Remove(name); Removed.Add(name); }
        public void EnsureCompanyDepartments(string company, IEnumerable<string> departments) { }
        public void EnsureProjectRoots(IEnumerable<string> folders) { }
    }

    private sealed class Cloud : IOwnerSetupCloud
    {
        public readonly List<string> Created = new();
        public Task<CloudCompany> ResolveCompanyAsync(Guid tenant, string companyName, CancellationToken ct) =>
            Task.FromResult(new CloudCompany(Guid.NewGuid(), null));
        public Task<CloudCreateResult> CreateProjectAsync(Guid requestId, string name, CloudCompany company, CancellationToken ct)
        {
            Created.Add(name);
            var kind = name switch { "Refused Job" => CloudCreateKind.Refused, "Admin" => CloudCreateKind.AlreadyExists, _ => CloudCreateKind.Created };
            return Task.FromResult(new CloudCreateResult(kind, kind == CloudCreateKind.Created ? Guid.NewGuid() : null, null));
        }
        public Task<bool> CompleteSetupRequestAsync(Guid requestId, string machine, CancellationToken ct) => Task.FromResult(true);
        public Task<bool> LinkFolderAsync(Guid tenant, Guid projectId, string absoluteFolder, CancellationToken ct) => Task.FromResult(true);
    }

    [Fact]
    public async Task ImportAddsRowsTakesBackWhatTheCloudRefusesAndMakesTheReservedRow()
    {
        var local = new Local();
        var cloud = new Cloud();
        var importer = new OwnerSetupImporter(local, cloud, Tenant, () => Tenant, "Acme", "Ann Owner", "PC1");

        var report = await importer.ImportAsync(new[]
        {
            new ImportItem(" Bridge ", ImportKind.Booking),
            new ImportItem("Refused Job", ImportKind.Booking),
            new ImportItem("Admin", ImportKind.Booking),
        });

        Assert.Equal(new[] { ImportStatus.Created, ImportStatus.Failed, ImportStatus.AlreadyThere }, report.Items.Select(i => i.Status));
        Assert.Equal("Bridge", report.Items[0].Name);
        Assert.Equal(new[] { "Refused Job" }, local.Removed);
        Assert.Equal(new[] { "Admin", "Bridge" }, local.Projects);
        // The cloud-only reserved row goes in with the bookings.
        Assert.Equal(BookingDefaults.UnallocatedCloudOnly, cloud.Created.Last());
        Assert.True(report.ReservedRowOk);
        Assert.False(report.AllOk);
        Assert.Equal(new[] { "Added 1 booking.", "1 was already there.", "1 could not be added.", "Refused Job. " + OwnerSetupImporter.CloudRefusedText },
            OwnerSetupText.ReportLines(report, ImportKind.Booking));
    }

    [Fact]
    public async Task ImportWritesNothingWhenTheSignedInCompanyIsAnotherOne()
    {
        var local = new Local();
        var cloud = new Cloud();
        var importer = new OwnerSetupImporter(local, cloud, Tenant, () => Guid.NewGuid(), "Acme", "Ann", "PC1");
        await Assert.ThrowsAsync<OwnerSetupWrongCompanyException>(() =>
            importer.ImportAsync(new[] { new ImportItem("Bridge", ImportKind.Project) }));
        Assert.Empty(cloud.Created);
        Assert.Equal(new[] { "Admin" }, local.Projects);
    }

    private sealed class Disk : IDirectoryReader
    {
        public IReadOnlyList<DirEntry> ListFolders(string path) => path.Count(c => c == '/') switch
        {
            0 => new[] { new DirEntry("Client A", path + "/Client A"), new DirEntry("Client B", path + "/Client B") },
            1 => new[] { new DirEntry("Job 1", path + "/Job 1"), new DirEntry("Job 2", path + "/Job 2") },
            2 when path.EndsWith("Job 2") => throw new UnauthorizedAccessException(),
            _ => new[] { new DirEntry("Drawings", path + "/Drawings") },
        };
    }

    [Fact]
    public void FolderScanReadsLevelsCountsUnreadableFoldersAndStopsAtTheDepthLimit()
    {
        var tree = FolderScanner.Scan("Q:", new Disk(), maxDepth: 2);
        Assert.Equal(new[] { 2, 4 }, tree.Levels().Select(l => l.Count));
        Assert.Equal(new[] { "Job 1", "Job 2" }, tree.Level(2).Take(2).Select(n => n.Name));
        Assert.Equal(2, tree.Unreadable);
        Assert.True(tree.Truncated);
    }
}

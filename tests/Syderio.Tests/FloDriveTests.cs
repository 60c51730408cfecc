using System.Security.Cryptography;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloDrive.Services.QDriveLock;
using Syderio.Modules.FloSync.QDriveLock;
using Syderio.Modules.FloSync.Views;
using Xunit;

namespace Syderio.Tests;

public class FloDriveTests
{
    [Fact]
    public void TheSubstListingIsReadAndPathsCompareInOneSpelling()
    {
        var listing = "Q:\\: => C:\\Prilebex\\\r\nX:\\: => UNC\\nas\\Backup\r\nInvalid parameter - Z:\r\n";
        var map = FloDriveDriveMapper.ParseSubstMappings(listing);

        Assert.Equal(new[] { 'Q', 'X' }, map.Keys.OrderBy(k => k));
        Assert.True(FloDriveDriveMapper.PathsEqual(map['Q'], "c:/prilebex/Work/.."));
        Assert.False(FloDriveDriveMapper.PathsEqual(map['X'], @"C:\Prilebex"));
        Assert.Equal(@"C:\Prilebex", FloDriveDriveMapper.NormalisePath(@" c:\Prilebex\\Work\..\ "));
        Assert.Equal(@"D:\", FloDriveDriveMapper.NormalisePath("d:/"));
        Assert.Equal(@"D:\FloDrive\FloDrive.vhdx", FloDriveDriveMapper.DefaultFloVhdPath(@"d:\Data\Prilebex"));
    }

    [Fact]
    public void AnUnlockCodeOpensOnlyItsOwnComputerAndOnlyOnce()
    {
        var key = QDriveLockProtocol.NewShare();
        var day = new DateTime(2026, 5, 4, 9, 0, 0, DateTimeKind.Utc);
        var code = QDriveUnlockCode.Create(key, "QD-AB12", new QDriveUnlockCodeInfo(7, 3, QDriveUnlockCode.DayIndex(day)));

        Assert.True(QDriveUnlockCode.TryRead(code.ToLowerInvariant().Replace('-', ' '), key, "qd-ab12", out var info));
        Assert.Equal((7, 3, day.Date), (info!.CodeNumber, info.Days, info.IssuedUtc));
        Assert.False(QDriveUnlockCode.TryRead(code, key, "QD-OTHER", out _));

        var first = QDriveLockDecision.Redeem(info, new List<int>(), null, false, day.AddHours(1));
        Assert.True(first.Ok);
        Assert.Equal(day.AddHours(1).AddDays(3), first.NewAllowanceUntilUtc);
        Assert.False(QDriveLockDecision.Redeem(info, new[] { 7 }, null, false, day).Ok);
        Assert.False(QDriveLockDecision.Redeem(info, new List<int>(), null, false, day.AddDays(9)).Ok);
    }

    [Fact]
    public void ASignedLeaseOpensTheDriveUntilItRunsOutOrTheClockGoesBack()
    {
        using var server = RSA.Create(3072);
        var key = Convert.ToBase64String(server.ExportSubjectPublicKeyInfo());
        var issued = new DateTime(2026, 5, 4, 8, 0, 0, DateTimeKind.Utc);
        var signed = QDriveLeaseCodec.Sign(new QDriveLease("acme", "QD-AB12", "PC1", 5, issued, issued.AddDays(14), true, false, "", ""), server, key);

        var lease = QDriveLeaseCodec.Verify(signed, key, "qd-ab12");
        Assert.NotNull(lease);
        Assert.Null(QDriveLeaseCodec.Verify(signed, key, "QD-OTHER"));
        Assert.Null(QDriveLeaseCodec.Verify(signed.Replace("\"sig\":\"", "\"sig\":\"A"), key, "QD-AB12"));

        QDriveLockVerdict At(DateTime now, DateTime highWater) => QDriveLockDecision.Evaluate(
            new QDriveLockFacts(true, lease!, true, null, highWater, now, true)).Verdict;
        Assert.Equal(QDriveLockVerdict.Allowed, At(issued.AddDays(1), issued));
        Assert.Equal(QDriveLockVerdict.Expired, At(issued.AddDays(15), issued.AddDays(15)));
        Assert.Equal(QDriveLockVerdict.ClockWentBack, At(issued.AddHours(-1), issued.AddDays(1)));
    }

    [Fact]
    public void AnUnlockRequestIsWrittenReadBackAndTakenOnce()
    {
        var folder = Path.Combine(Path.GetTempPath(), "qdrive-" + Guid.NewGuid().ToString("N"));
        try
        {
            var paths = QDriveLockLocations.Under(folder);
            Assert.True(new QDriveLockClient(paths, fleetEnabled: true).RequestUnlock(null, " 7K2M ", null, new[] { "ab12", " " }));

            var store = new QDriveLockStore(paths);
            var (request, lockAsked) = store.TakeRequests();
            Assert.Equal("7K2M", request!.Code);
            Assert.Equal(new[] { "AB12" }, request.FloSyncIds);
            Assert.False(lockAsked);
            Assert.False(File.Exists(paths.UnlockRequest));
            Assert.Null(store.TakeRequests().Item1);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void APersonalLinkIsNamedAfterItsFolderOrItsDisk()
    {
        Assert.Equal("Plans", PersonalFolderName.Suggest(@"D:\Work\Plans\"));
        Assert.Equal("Drive E", PersonalFolderName.Suggest(@"e:\"));
    }

    [Theory]
    [InlineData("Syderio.Recovery.MutexInterop.cs", "FloDriveMutexInterop")]
    [InlineData("Syderio.Recovery.VirtDiskInterop.cs", "FloDriveDirectVolume FloDriveVirtDisk FloDriveVhdCompactor")]
    public void TheSourcesTheMountScriptsAddTypeCompileAsCSharp5(string resource, string calledTypes)
    {
        // Windows PowerShell 5.1's Add-Type compiles C# 5 against .NET Framework's mscorlib and System.
        using var reader = new StreamReader(typeof(FloDriveDriveMapper).Assembly.GetManifestResourceStream(resource)!);
        var source = CSharpSyntaxTree.ParseText(reader.ReadToEnd(), new CSharpParseOptions(LanguageVersion.CSharp5));
        var framework = new[] { "mscorlib.dll", "System.dll" }
            .Select(dll => MetadataReference.CreateFromFile(Path.Combine(AppContext.BaseDirectory, "net48", dll)));
        var compilation = CSharpCompilation.Create("AddType", new[] { source }, framework,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString()));
        Assert.All(calledTypes.Split(' '), type => Assert.NotNull(compilation.GetTypeByMetadataName("Syderio.Shared." + type)));
    }
}

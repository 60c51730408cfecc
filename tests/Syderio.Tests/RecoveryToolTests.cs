using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using Xunit;

namespace Syderio.Tests;

/// <summary>
/// The recovery tool (004_Syderio) as built by `dotnet build 004_Syderio/RestoreFloDrive.csproj`:
/// started under Mono and Xvfb as its users start it, and its compiled policy loaded from the
/// same executable. Mono, xvfb-run and the built tool must be present, or these tests fail.
/// </summary>
public class RecoveryToolTests
{
    private const string Namespace = "Syderio.Tools.RestoreFloDrive.";
    private static readonly Lazy<Assembly> Tool = new(() => Assembly.LoadFrom(ToolPath()));

    private static string ToolPath()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder != null && !Directory.Exists(Path.Combine(folder.FullName, "004_Syderio")))
            folder = folder.Parent;
        Assert.NotNull(folder);
        var built = Directory.GetFiles(Path.Combine(folder.FullName, "004_Syderio", "bin"), "RestoreFloDrive.exe", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        Assert.True(built != null, "Build the tool first: dotnet build 004_Syderio/RestoreFloDrive.csproj");
        return built;
    }

    /// <summary>Runs `xvfb-run -a mono RestoreFloDrive.exe ARGS` with HOME in a fresh folder.</summary>
    private static (int ExitCode, string Output, string Home) RunTool(string arguments)
    {
        var home = Directory.CreateTempSubdirectory("recovery-home-").FullName;
        var start = new ProcessStartInfo("xvfb-run", "-a mono \"" + ToolPath() + "\" " + arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = home
        };
        start.Environment["HOME"] = home;
        start.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(120_000), "The tool did not exit.");
        return (process.ExitCode, output.Result + errors.Result, home);
    }

    private static object Call(string type, string method, params object?[] arguments) =>
        Tool.Value.GetType(Namespace + type)!.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, arguments)!;

    /// <summary>Reads a record the way the tool reads the program's JSON files.</summary>
    private static object Record(string type, string json)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        return new DataContractJsonSerializer(Tool.Value.GetType(Namespace + type)!).ReadObject(stream)!;
    }

    [Fact]
    public void ModesWithoutAWindowRefuseASessionThatIsNoUserDesktopAndWriteNothing()
    {
        // Under Mono every process is in session 0, which the tool refuses before it reads
        // anything: resume-only fails (1), the watcher stops at once (2), and no report is written.
        foreach (var (mode, expected) in new[] { ("--resume-only", 1), ("--watch-session", 2) })
        {
            var run = RunTool(mode);
            Assert.Equal(expected, run.ExitCode);
            // Mono's X11 layer may print a locale notice; an exception would show here.
            Assert.DoesNotContain("Exception", run.Output);
            Assert.Empty(Directory.GetFiles(run.Home, "*", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public async Task ElevatedRecoverySendsItsFailureToTheWindowThatStartedIt()
    {
        var attempt = Guid.NewGuid();
        var channelType = Tool.Value.GetType(Namespace + "RecoveryResultChannel")!;
        using var channel = (IDisposable)Activator.CreateInstance(channelType,
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { attempt }, null)!;
        var received = (Task<string>)channelType.GetMethod("ReceiveAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(channel, new object[] { TimeSpan.FromSeconds(60) })!;

        var run = RunTool("--elevated-recovery " + attempt.ToString("N"));

        Assert.Equal(1, run.ExitCode);
        Assert.Same(received, await Task.WhenAny(received, Task.Delay(10_000)));
        Assert.Equal(@"Windows recovery result 1. The protected recovery folder is missing: C:\ProgramData\Syderio",
            Call("RecoveryCoordinator", "FormatAttemptResult", await received));
    }

    [Fact]
    public void SavedRecordNeedsQAVhdxOnALocalDriveAndAnEightDigitSerialForFullValidity()
    {
        bool Location(string json) => (bool)Call("RecoveryPolicy", "ValidStateLocation", Record("MachineState", json));
        bool Full(string json) => (bool)Call("RecoveryPolicy", "ValidState", Record("MachineState", json));

        Assert.True(Full(@"{""letter"":""Q"",""vhdPath"":""D:\\FloDrive\\FloDrive.vhdx"",""mode"":""vhdx"",""volumeSerial"":"" 1a2b3c4d ""}"));
        // A legacy record without a serial keeps its location but is not fully valid.
        Assert.True(Location(@"{""letter"":""q"",""vhdPath"":""D:\\FloDrive\\FloDrive.vhdx"",""mode"":""VHDX""}"));
        Assert.False(Full(@"{""letter"":""Q"",""vhdPath"":""D:\\FloDrive\\FloDrive.vhdx"",""mode"":""vhdx""}"));
        Assert.False(Full(@"{""letter"":""Q"",""vhdPath"":""D:\\FloDrive\\FloDrive.vhdx"",""mode"":""vhdx"",""volumeSerial"":""1A2B3C4G""}"));
        foreach (var path in new[] { @"Q:\\FloDrive.vhdx", @"\\\\server\\share\\FloDrive.vhdx", @"D:\\FloDrive.vhd", @"FloDrive.vhdx", @"D:\\FloDrive.vhdx:hidden.vhdx" })
            Assert.False(Location(@"{""letter"":""Q"",""vhdPath"":""" + path + @""",""mode"":""vhdx""}"), path);
        Assert.False(Location(@"{""letter"":""R"",""vhdPath"":""D:\\FloDrive.vhdx"",""mode"":""vhdx""}"));
    }

    [Fact]
    public void QIsHealthyOnlyForTheSavedNtfsFloDriveVolume()
    {
        bool Matches(string format, string label, string serial, string? saved) =>
            (bool)Call("RecoveryPolicy", "VolumeMatches", format, label, serial, saved);

        Assert.True(Matches("NTFS", "FloDrive", "1A2B3C4D", "1a2b3c4d"));
        Assert.False(Matches("NTFS", "FloDrive", "1A2B3C4D", "5E6F7A8B"));
        Assert.False(Matches("NTFS", "Flo", "1A2B3C4D", "1A2B3C4D"));
        Assert.False(Matches("FAT32", "FloDrive", "1A2B3C4D", "1A2B3C4D"));
        Assert.False(Matches("NTFS", "FloDrive", "1A2B3C4D", null));
    }

    [Fact]
    public void APauseIsClaimedOnlyByTheSessionAndUserTheWatchdogRecordedForThisMachineAndDrive()
    {
        const string token = "0f8fad5b-d9cb-469f-a165-70867728950e";
        var marker = Record("WatchdogMarker", @"{""machine"":""PC1"",""vhdPath"":""D:\\FloDrive\\FloDrive.vhdx"",""resumeReady"":true,""pausedSessions"":[" +
            @"{""sessionId"":3,""userSid"":""S-1-5-21-9"",""token"":""" + Guid.NewGuid() + @"""}," +
            @"{""sessionId"":2,""userSid"":""S-1-5-21-7"",""token"":""" + token + @"""}]}");
        object? Token(string vhd, string machine, int session, string sid) =>
            Call("RecoveryPolicy", "TokenFor", marker, vhd, machine, session, sid);

        Assert.Equal(token, Token(@"d:\flodrive\FLODRIVE.vhdx", "pc1", 2, "s-1-5-21-7"));
        Assert.Null(Token(@"D:\FloDrive\FloDrive.vhdx", "PC2", 2, "S-1-5-21-7"));
        Assert.Null(Token(@"E:\FloDrive\FloDrive.vhdx", "PC1", 2, "S-1-5-21-7"));
        Assert.Null(Token(@"D:\FloDrive\FloDrive.vhdx", "PC1", 3, "S-1-5-21-7"));
        Assert.Null(Token(@"D:\FloDrive\FloDrive.vhdx", "PC1", 2, "S-1-5-21-9"));
    }
}

using Syderio.Helpers;
using Xunit;

namespace Syderio.Tests;

public class LoggerTests
{
    [Fact]
    public void WritesALineThatCanBeReadBackFromItsFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "syderio-log-" + Guid.NewGuid().ToString("N"));
        string before = Logger.LogPath;
        try
        {
            Logger.LogPath = Path.Combine(folder, "syderio.log");
            Logger.Warn("disk nearly full");

            string line = Assert.Single(File.ReadAllLines(Logger.LogPath), l => l.Contains("disk nearly full"));
            Assert.EndsWith("[WARN] disk nearly full", line);
        }
        finally
        {
            Logger.LogPath = before;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}

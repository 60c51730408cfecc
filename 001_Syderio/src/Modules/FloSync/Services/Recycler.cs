using Microsoft.VisualBasic.FileIO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Sends files and folders to the Recycle Bin.</summary>
public interface IRecycler
{
    /// <summary>Sends one file or folder; null when it went, otherwise why not.</summary>
    string? Recycle(string path, long bytes);

    /// <summary>Sends several at once; each that could not go stays where it is.</summary>
    void RecycleMany(IReadOnlyList<string> paths, long bytes);
}

/// <summary>Windows' own Recycle Bin, through the shell.</summary>
public sealed class WindowsRecycler : IRecycler
{
    public static WindowsRecycler Instance { get; } = new();

    private WindowsRecycler() { }

    public string? Recycle(string path, long bytes)
    {
        try
        {
            if (Directory.Exists(path))
                FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
            else if (File.Exists(path))
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
            else
                return null;
            return File.Exists(path) || Directory.Exists(path) ? "the Recycle Bin did not take " + path : null;
        }
        catch (Exception ex)
        {
            return "the Recycle Bin did not take " + path + ": " + ex.Message;
        }
    }

    public void RecycleMany(IReadOnlyList<string> paths, long bytes)
    {
        foreach (var p in paths) Recycle(p, 0);
    }
}

/// <summary>The Recycle Bin as the stale-copy clearing asks for it: several files, one answer each.</summary>
public sealed class ShellRecycleBin : IStaleCopyBin
{
    public IReadOnlyList<BinPut> PutMany(IReadOnlyList<string> fullPaths)
    {
        var answers = new List<BinPut>();
        foreach (var path in fullPaths)
        {
            var refused = WindowsRecycler.Instance.Recycle(path, 0);
            answers.Add(refused == null
                ? new BinPut(path, BinPutState.Done, "the Recycle Bin")
                : new BinPut(path, File.Exists(path) ? BinPutState.NotDone : BinPutState.Lost, refused));
        }
        return answers;
    }
}

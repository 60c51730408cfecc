using System.IO;
using System.Text;

namespace Syderio.Modules.AiAssistant.Services;

// Helpers for the local project-note scan of the memory tools.
public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Every .md file under the project root, walking subfolders but never into a skipped folder
    /// (matched by name) or through a linked file or folder. Unreadable subfolders are passed over;
    /// a failure on the root itself throws to the caller.
    /// </summary>
    private static IEnumerable<FileInfo> SafeProjectMdFiles(string projectRoot, ISet<string> skippedFolders)
    {
        var result = new List<FileInfo>();
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(projectRoot));
        var isRoot = true;
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            FileInfo[] files;
            DirectoryInfo[] subfolders;
            try
            {
                files = dir.GetFiles("*.md");
                subfolders = dir.GetDirectories();
            }
            catch when (!isRoot)
            {
                continue;
            }
            isRoot = false;
            foreach (var f in files)
                if (!IsRedirectingPath(f.FullName))
                    result.Add(f);
            foreach (var d in subfolders)
                if (!skippedFolders.Contains(d.Name) && !IsRedirectingPath(d.FullName))
                    pending.Push(d);
        }
        return result;
    }

    /// <summary>Marks the local supplements as incomplete when any location was skipped or unreadable.</summary>
    private static void FinishLocalSupplements(StringBuilder sb, bool incomplete)
    {
        if (incomplete)
            sb.AppendLine("\nWarning: some local memory or project notes were skipped because they could not be safely read. These local supplements are incomplete.");
    }

    /// <summary>The number a file name starts with ("01 Context.md" → 1); names without one sort last.</summary>
    private static int NumericPrefixOrLarge(string name)
    {
        var digits = new string((name ?? "").TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : int.MaxValue;
    }
}

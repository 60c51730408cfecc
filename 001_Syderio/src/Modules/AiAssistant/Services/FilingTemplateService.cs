using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Local folder-structure scanner + AI template proposer.
///
/// Privacy: only FOLDER NAMES + folder-level file counts are sent to Claude.
/// File names, sizes, dates and contents NEVER leave the machine.
/// Caller asks the user to confirm the folder before scanning.
/// </summary>
public sealed class FilingTemplateService
{
    private readonly ClaudeService _claude;
    /// <summary>
    /// This flag is static, so one confirmation covers every instance for the rest of the process,
    /// not just this object.
    /// </summary>
    private static bool _sampleScanConfirmedThisSession;

    public FilingTemplateService(ClaudeService claude)
    {
        _claude = claude;
    }

    /// <summary>
    /// Pop a one-time confirmation dialog telling the user "Flo AI will read this folder's
    /// subfolder names and send them to Claude". Returns true if the user agrees.
    /// </summary>
    public bool ConfirmSampleScan(System.Windows.Window? owner, string samplePath)
    {
        if (_sampleScanConfirmedThisSession) return true;
        var result = System.Windows.MessageBox.Show(
            owner,
            $"Flo AI is about to read the FOLDER NAMES under:\n\n    {samplePath}\n\n" +
            "These names (and folder-level file counts) will be sent to Claude to propose a template.\n\n" +
            "What is NOT sent: file names, file contents, anything from Sensitive HR folders.\n\n" +
            "OK to proceed? You'll only be asked once this session.",
            "Sending folder names to Claude",
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.OK)
            return false;
        // The flag is set only on OK, so after a Cancel the dialog is shown again on the next
        // call.
        _sampleScanConfirmedThisSession = true;
        return true;
    }

    /// <summary>
    /// Walk the local folder up to maxDepth, return a folder-only tree (no file
    /// contents, no file size totals — just file counts per folder).
    /// </summary>
    public FilingTreeNode? ScanFolder(string root, int maxDepth = 6, int maxNodes = 1500)
    {
        // A missing root returns null without logging, the same result as a failed scan, so
        // callers can't tell the two apart.
        if (!Directory.Exists(root)) return null;
        var budget = maxNodes;
        try { return ScanInner(new DirectoryInfo(root), 0, maxDepth, ref budget); }
        catch (System.Exception ex)
        {
            Logger.Warn($"[FilingTemplate] scan failed: {ex.Message}");
            return null;
        }
    }

    private static FilingTreeNode? ScanInner(DirectoryInfo dir, int depth, int maxDepth, ref int budget)
    {
        // The budget is shared across the whole walk by ref, so maxNodes caps the total number of
        // nodes, not nodes per level. Once it hits zero, remaining siblings are dropped and the
        // tree is returned partial rather than failing.
        if (budget <= 0) return null;
        budget--;
        var node = new FilingTreeNode { Name = dir.Name };
        // A folder whose files can't be listed still appears in the outline, with a count of zero
        // instead of aborting the scan.
        try { node.FileCount = dir.GetFiles().Length; } catch { node.FileCount = 0; }
        // The depth check comes after the file count, so nodes at maxDepth still report their
        // files but list no children. The root is depth 0, so the default maxDepth of 6 yields up
        // to seven levels.
        if (depth >= maxDepth) return node;
        DirectoryInfo[] subs;
        try { subs = dir.GetDirectories(); } catch { return node; }
        // Sort for stable ordering in the outline sent to Claude.
        System.Array.Sort(subs, (a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
        foreach (var sub in subs)
        {
            // Matching is exact and case-sensitive, so "Bin" or "OBJ" are not skipped. The entries
            // that are file names never match here, because only directories pass through this
            // check.
            if (IsSkippable(sub.Name)) continue;
            var child = ScanInner(sub, depth + 1, maxDepth, ref budget);
            if (child != null) node.Children.Add(child);
            // Stops iterating siblings as soon as a descendant has spent the last of the budget.
            // For example, with maxNodes 3, the root and two children are returned.
            if (budget <= 0) break;
        }
        return node;
    }

    private static bool IsSkippable(string name) => name switch
    {
        ".git" or ".vs" or "bin" or "obj" or ".vscode" or "node_modules"
            or ".DS_Store" or "Thumbs.db" or "__pycache__" or ".idea" => true,
        _ => false,
    };

    /// <summary>
    /// Propose a filing template from a scanned sample. Returns AI-generated
    /// guidance text, or an error message if the request failed.
    /// </summary>
    public async Task<(string? markdown, string? error)> ProposeTemplateAsync(
        FilingTreeNode tree,
        string projectName,
        string? companyName,
        string userName)
    {
        // A null tree from ScanFolder is reported as a user-facing error rather than sent.
        if (tree == null) return (null, "Couldn't read that folder.");
        var systemPrompt = SystemPromptBuilder.Build(
            userName: userName,
            userEmail: "",
            companyName: companyName,
            isOwner: false,
            isManager: false,
            currentScreen: "Filing structure proposer");

        var prompt = $"I'd like a per-project filing template for **{companyName ?? "this company"}**, " +
                     $"based on this sample project's folder structure " +
                     $"(folder names only — no file names were sent):\n\n" +
                     $"## Sample: \"{projectName}\"\n\n" +
                     "```\n" + tree.ToOutline(0) + "```\n\n" +
                     "Please propose a clean, repeatable folder template we can apply to every new project. " +
                     "Group folders logically, give each a one-line purpose, flag any obvious gaps versus " +
                     "civil engineering / consulting best practice, and call out which folders look " +
                     "project-specific (should NOT be in the template). Use British English. Keep it under ~400 words.";

        var msgs = new List<AssistantChatMessage>
        {
            new("user", prompt),
        };
        var (reply, err, _) = await _claude.SendAsync(systemPrompt, msgs, model: "claude-sonnet-5-5", maxTokens: 2048);
        // The third element of the SendAsync result is discarded.
        return (reply, err);
    }
}

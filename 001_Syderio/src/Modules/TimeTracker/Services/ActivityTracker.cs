using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// What an app's reader gave for the foreground window beside its title: the open document and
/// its text (Office, or a file the process holds), the open Outlook item, a browser's address,
/// and a ChatGPT window's header pieces and the person's own messages. Each is null when the
/// reader had nothing.
/// </summary>
public sealed record CaptureReading(
    string? DocumentPath = null,
    string? DocumentText = null,
    string? OutlookItem = null,
    string? Address = null,
    IReadOnlyList<string>? ChatHeader = null,
    IReadOnlyList<string>? ChatMessages = null);

/// <summary>
/// The activity capture: what is in the foreground right now, as one activity row resolved to a
/// project. Its detail is written in the form the app's readers parse: "[Teams] title",
/// "[Outlook] folder — subject — sender", "[olk] item", "[ChatGPT] project — chat title", a
/// project web address, or else the open document's path or the window title.
/// </summary>
public sealed class ActivityTracker
{
    private const int ReadTimeoutMs = 1500;

    public ProjectResolver Resolver { get; }

    public ActivityTracker(ProjectResolver resolver)
    {
        Resolver = resolver;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    /// <summary>
    /// The foreground window as an activity, with what its app's reader gave; null when no window
    /// has the focus. Document text is read only when <paramref name="documentText"/> is on, and a
    /// chat's messages only when <paramref name="conversations"/> is.
    /// </summary>
    public (ActivityRecord Record, CaptureReading Reading)? Capture(DateTime now, bool documentText, bool conversations)
    {
        var hwnd = (IntPtr)Win32.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;
        var sb = new StringBuilder(512);
        GetWindowText(hwnd, sb, sb.Capacity);
        var title = sb.ToString().Trim();
        GetWindowThreadProcessId(hwnd, out uint pid);
        string process;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            process = p.ProcessName;
        }
        catch (ArgumentException)
        {
            return null;
        }
        var reading = Read(hwnd, (int)pid, process, title, documentText, conversations);
        return (Resolve(now, process, title, reading), reading);
    }

    /// <summary>
    /// One activity row for a captured window and what its app's reader gave: the detail in the
    /// form its readers parse, the text read, and the project the resolver gives it.
    /// </summary>
    public ActivityRecord Resolve(DateTime now, string processName, string windowTitle, CaptureReading reading)
    {
        var record = Resolve(now, processName, windowTitle, DetailFor(processName, windowTitle, reading));
        record.DocumentText = reading.DocumentText;
        return record;
    }

    /// <summary>One activity row for what was captured, with the project the resolver gives it.</summary>
    public ActivityRecord Resolve(DateTime now, string processName, string windowTitle, string detail)
    {
        var date = now.ToString("yyyy-MM-dd");
        var (project, confidence) = Resolver.Resolve(processName, windowTitle, detail, date);
        return new ActivityRecord
        {
            Timestamp = now,
            Date = date,
            ProcessName = processName,
            WindowTitle = windowTitle,
            Detail = detail,
            ProjectName = project,
            Confidence = confidence,
        };
    }

    /// <summary>
    /// The detail the readers parse: AppSignal's "[Teams] …" (it strips the Teams chrome itself)
    /// and "[Outlook] folder — subject — sender", ProjectResolver's "[olk] item" for new Outlook,
    /// and CodexContextProvider's "[ChatGPT] project — chat title"; a browser's SharePoint or
    /// Google Docs address; else the open document's path or the title.
    /// </summary>
    internal static string DetailFor(string processName, string windowTitle, CaptureReading reading)
    {
        switch (processName.ToLowerInvariant())
        {
            case "ms-teams" or "msteams" or "teams":
                return windowTitle.Length > 0 ? "[Teams] " + windowTitle : windowTitle;
            case "outlook":
                return OutlookDetail(reading.OutlookItem) ?? reading.DocumentPath ?? windowTitle;
            case "olk":
                return ProjectResolver.ResolveFromOutlookTitle(windowTitle) is { } item ? "[olk] " + item : reading.DocumentPath ?? windowTitle;
            case "chatgpt":
                var (chip, title) = ChatOf(reading);
                return CodexContextProvider.FormatChatGptDetail("ChatGPT", chip, title.Length > 0 ? title : windowTitle, null);
        }
        var address = reading.Address;
        if (BrowserEvidence.DomainOf(address) != null
            && BrowserEvidence.SanitiseProjectUrl(address!.Contains("://") ? address : "https://" + address) is { } url)
            return url;
        return reading.DocumentPath ?? windowTitle;
    }

    /// <summary>
    /// "[Outlook] folder — subject — sender" from the item OutlookEvidenceReader formats, with
    /// "(no folder)" when it names none; null without a subject.
    /// </summary>
    private static string? OutlookDetail(string? item)
    {
        var head = (item ?? "").Split('\n').TakeWhile(line => line.Length > 0).ToList();
        string Field(string label)
            => head.FirstOrDefault(line => line.StartsWith(label + ": ", StringComparison.Ordinal))?[(label.Length + 2)..].Trim() ?? "";
        var (folder, subject, sender) = (Field("Folder"), Field("Subject"), Field("From"));
        if (subject.Length == 0) return null;
        return "[Outlook] " + (folder.Length > 0 ? folder : "(no folder)") + " — " + subject
               + (sender.Length > 0 ? " — " + sender : "");
    }

    /// <summary>The project chip and the chat title of a ChatGPT header, each "" when not shown.</summary>
    private static (string Chip, string Title) ChatOf(CaptureReading reading)
    {
        var pieces = reading.ChatHeader ?? Array.Empty<string>();
        return (CodexContextProvider.ExtractHeaderProjectChip(pieces), CodexContextProvider.ExtractVisibleHeaderTitle(pieces));
    }

    /// <summary>
    /// Keeps what a ChatGPT window showed beside its activity row, where the allocator reads it:
    /// the project chip, the chat title and the person's own messages, cleaned. Nothing is kept
    /// of an untitled chat, a chat on the private chats list or a row resolved to private work,
    /// and no row when the chat shows what the app's last row of the day kept. The row is named
    /// by its activity signal, as the private chats list names the chat.
    /// </summary>
    public static void KeepConversation(SyderioDatabase db, ActivityRecord record, CaptureReading reading)
    {
        var (chip, title) = ChatOf(reading);
        if (title.Length == 0 || PrivateWork.IsName(record.ProjectName)) return;
        var signal = AppSignal.Parse(record.Detail)?.Signal;
        if (ConversationExclusions.Load(db).Any(chat => chat.Trim().Equals(title, StringComparison.OrdinalIgnoreCase)
                                                        || chat.Trim().Equals(signal, StringComparison.OrdinalIgnoreCase)))
            return;
        var (name, messages) = (signal ?? title, ConversationSanitiser.CleanAll(reading.ChatMessages));
        var last = db.GetConversationEvidenceForDate(record.Date).LastOrDefault(row => row.AppTag == "ChatGPT");
        if (last != null && last.ChatTitle == name && last.ProjectChip == chip && last.UserMessages.SequenceEqual(messages))
            return;
        db.InsertConversationEvidence(new ConversationEvidenceRecord
        {
            Timestamp = record.Timestamp,
            Date = record.Date,
            ProcessName = record.ProcessName,
            AppTag = "ChatGPT",
            ProjectChip = chip,
            ChatTitle = name,
            UserMessages = messages,
            CapturedUtc = record.Timestamp.ToUniversalTime(),
            Machine = record.Machine,
        });
    }

    /// <summary>A moment the person was away from the PC.</summary>
    public static ActivityRecord IdleRecord(DateTime now) => new()
    {
        Timestamp = now,
        Date = now.ToString("yyyy-MM-dd"),
        ProcessName = "Idle",
        IsIdle = true,
    };

    /// <summary>
    /// The path of the document a window shows, when its title starts with a file name ("Report.docx
    /// - Word") and the process holds that file open.
    /// </summary>
    private static string? OpenDocumentPath(int pid, string title)
    {
        int dash = title.LastIndexOf(" - ", StringComparison.Ordinal);
        var name = (dash > 0 ? title[..dash] : title).Trim();
        if (name.IndexOf('.') <= 0) return null;
        return OpenFileResolver.TryGetOpenFilePath(pid, name);
    }

    /// <summary>
    /// What the app's reader gives for the foreground window: Word, Excel and PowerPoint through
    /// OfficeForegroundReader, Outlook through OutlookEvidenceReader, ChatGPT's header and a
    /// browser's address bar through UI Automation; for any window, a file its process holds.
    /// </summary>
    private static CaptureReading Read(IntPtr hwnd, int pid, string process, string title, bool documentText, bool conversations)
    {
        var held = OpenDocumentPath(pid, title);
        switch (process.ToLowerInvariant())
        {
            case "winword" or "excel" or "powerpnt":
                var office = OfficeForegroundReader.Read(process.ToLowerInvariant(), documentText, expectedForeground: hwnd);
                return new CaptureReading(
                    DocumentPath: string.IsNullOrWhiteSpace(office?.Path) ? held : office.Path,
                    DocumentText: string.IsNullOrWhiteSpace(office?.Text) ? null : DocumentTextEvidencePolicy.ActiveWorkPrefix + office.Text);
            case "outlook":
                var item = OutlookEvidenceReader.ReadActive(title, hwnd);
                return new CaptureReading(held, documentText ? item : null, item);
            case "chatgpt":
                return Bounded(() => ReadChat(hwnd, conversations)) ?? new CaptureReading();
            case "chrome" or "msedge" or "firefox" or "brave":
                return new CaptureReading(held, Address: Bounded(() => ReadAddress(hwnd)));
            default:
                return new CaptureReading(held);
        }
    }

    /// <summary>A UI Automation read off the capture's thread, given up when it takes too long.</summary>
    private static T? Bounded<T>(Func<T?> read) where T : class
    {
        var task = Task.Run(() =>
        {
            try { return read(); }
            catch { return null; }
        });
        return task.Wait(ReadTimeoutMs) ? task.Result : null;
    }

    /// <summary>
    /// The open chat's header pieces, from the nearest row around its "Chat actions" button that
    /// shows a title, and, when asked, each text after a "You said:" label.
    /// </summary>
    private static CaptureReading ReadChat(IntPtr hwnd, bool messages)
    {
        var root = AutomationElement.FromHandle(hwnd);
        var header = new List<string>();
        var row = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button))
            .Cast<AutomationElement>()
            .FirstOrDefault(b => (b.Current.Name ?? "").StartsWith("Chat actions", StringComparison.OrdinalIgnoreCase));
        for (int up = 0; up < 3 && row != null && CodexContextProvider.ExtractVisibleHeaderTitle(header).Length == 0; up++)
        {
            row = TreeWalker.ControlViewWalker.GetParent(row);
            if (row == null) break;
            header = row.FindAll(TreeScope.Descendants, Condition.TrueCondition).Cast<AutomationElement>()
                .Select(e => (e.Current.Name ?? "").Trim()).Where(name => name.Length > 0).ToList();
        }
        var said = new List<string>();
        if (messages)
        {
            var texts = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text))
                .Cast<AutomationElement>().Select(e => (e.Current.Name ?? "").Trim()).ToList();
            for (int i = 0; i + 1 < texts.Count; i++)
                if (texts[i].Equals("You said:", StringComparison.OrdinalIgnoreCase)) said.Add(texts[i + 1]);
        }
        return new CaptureReading(ChatHeader: header, ChatMessages: said);
    }

    /// <summary>What a browser's address bar (its first edit box) shows.</summary>
    private static string? ReadAddress(IntPtr hwnd)
    {
        var edit = AutomationElement.FromHandle(hwnd).FindFirst(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
        return edit != null && edit.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
            ? ((ValuePattern)pattern).Current.Value
            : null;
    }
}

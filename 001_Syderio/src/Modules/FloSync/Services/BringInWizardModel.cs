
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The bring-in wizard as plain data. No form, no dialog: the window only draws what this
/// class holds. What it checks is not its own: every rule is the one
/// <see cref="BringInChecks"/> keeps. Writing them a second time here is how they would
/// come to disagree.
///
/// One name. The target is the root plus that name, nowhere else.
///
/// <para>Five or six steps. The Who step is there only when the context can list the
/// places that may get the folder (<see cref="HasWhoStep"/>); without it the wizard goes
/// from the server copy straight to the summary.</para>
/// </summary>
public sealed class BringInWizardModel
{
    private const string WhoNoPlacesText = "FloSync does not know the computers yet, so it cannot ask who gets this folder. Try again in a minute.";
    private const string WhoMustChooseText = "Tick at least one place that gets this folder.";

    private readonly BringInContext _ctx;
    private bool _nameEdited;
    private readonly WhoGetsChoice _who;
    private readonly bool _whoAsked;

    public BringInWizardModel(BringInContext ctx, string? initialPath = null)
    {
        _ctx = ctx;
        // Whether the Who step exists depends only on the context offering a way to list places,
        // not on how many it lists; an empty list still gives six steps.
        _whoAsked = ctx.Targets != null;
        IReadOnlyList<BringInTarget> targets;
        // A failing Targets or SameAs call is caught and read as no places, so the model still
        // builds; the Who step then shows its no-places text rather than the wizard failing.
        try { targets = ctx.Targets?.Invoke() ?? Array.Empty<BringInTarget>(); }
        catch { targets = Array.Empty<BringInTarget>(); }
        IReadOnlyList<WhoSameAsOption> sameAs;
        try { sameAs = ctx.SameAs?.Invoke() ?? Array.Empty<WhoSameAsOption>(); }
        catch { sameAs = Array.Empty<WhoSameAsOption>(); }
        _who = new WhoGetsChoice(targets, null, sameAs, sourceIsThisPc: true);

        // The gate first. A caller that builds the model directly must not get a
        // presenter that pretends the bring-in is allowed when it is not.
        string? blocked = BringInChecks.CheckAllowed(ctx);
        // On a refused gate the initial path is never checked, so Source stays null and every
        // later step stays blocked.
        if (blocked != null) { Error = blocked; return; }

        if (!string.IsNullOrWhiteSpace(initialPath))
            SetSource(initialPath!);
    }

    /// <summary>Whether there is a place to ask at all: true when the context can list the
    /// places that may get the folder.</summary>
    public bool HasWhoStep => _whoAsked;

    /// <summary>Where the wizard is. <see cref="BringInStep.Who"/> is reached only when
    /// <see cref="HasWhoStep"/> is true.</summary>
    public BringInStep Step { get; private set; } = BringInStep.Pick;

    /// <summary>The steps this wizard has, in order. Whether the places can be asked of
    /// depends on this very PC (<see cref="HasWhoStep"/>), so it is computed and not a
    /// constant.</summary>
    public IReadOnlyList<BringInStep> Steps => HasWhoStep
        ? new[] { BringInStep.Pick, BringInStep.Name, BringInStep.Where, BringInStep.ServerCopy, BringInStep.Who, BringInStep.Summary }
        : new[] { BringInStep.Pick, BringInStep.Name, BringInStep.Where, BringInStep.ServerCopy, BringInStep.Summary };

    /// <summary>The number of them, for "Step 3 of 6" (<see cref="StepLabel"/>).</summary>
    public int StepCount => Steps.Count;

    /// <summary>The places that may get this folder.</summary>
    public IReadOnlyList<BringInTarget> Targets => _who.Targets;

    /// <summary>The choice of places itself.</summary>
    public WhoGetsChoice Who => _who;

    public bool IsChosen(string id) => _who.IsChosen(id);

    public bool IsFixed(string id) => _who.IsFixed(id);

    public void SetChosen(string id, bool chosen)
    {
        _who.SetChosen(id, chosen);
        RecheckWho();
    }

    public void ChooseEveryone()
    {
        _who.Everyone();
        RecheckWho();
    }

    public void ChooseNobody()
    {
        _who.Nobody();
        RecheckWho();
    }

    /// <summary>Takes the places of another folder. Returns whether that folder was known.</summary>
    public bool ChooseSameAs(string folderId)
    {
        bool found = _who.SameAs(folderId);
        RecheckWho();
        return found;
    }

    /// <summary>The choice was changed from outside; checks it again.</summary>
    public void WhoChanged() => RecheckWho();

    private void RecheckWho()
    {
        // Only the Who step shows these answers; ticking on another step leaves Error as it is,
        // and Next checks again when the Who step is left.
        if (Step == BringInStep.Who)
            Error = _who.Targets.Count == 0 ? WhoNoPlacesText
                : _who.ChosenCount == 0 ? WhoMustChooseText
                : null;
    }

    /// <summary>Who gets the folder, in one line.</summary>
    public string WhoSummary => _who.SummaryLine();

    /// <summary>A reminder when the name, or the folder already on Q:, looks like salaries or
    /// HR files; <c>null</c> otherwise.</summary>
    public string? SensitiveWarning =>
        WhoGetsText.IsSensitive(_nameText) || (Mode == BringInMode.AlreadyOnQ && WhoGetsText.IsSensitive(Source?.RelativeOnQ))
            ? "Only tick people who may see salaries and HR files."
            : null;

    /// <summary>The places ticked.</summary>
    public IReadOnlyList<BringInTarget> ChosenTargets => _who.Chosen;

    /// <summary>The ticked places that keep every file: a cloud, a place that keeps
    /// everything, or the server when it holds the full files.</summary>
    public IReadOnlyList<BringInTarget> FullCopies => ChosenTargets
        .Where(t => t.Kind == AccessTargetKind.Cloud || t.KeepsEverything || (t.Kind == AccessTargetKind.Server && !ServerHoldsPlaceholders))
        .ToList();

    /// <summary>A warning when fewer than two ticked places keep every file; <c>null</c>
    /// when there is no Who step, nothing is ticked yet, or there are enough copies.</summary>
    public string? CopiesWarning
    {
        get
        {
            // Without a Who step nothing is ticked, so a warning here would always fire; it stays
            // silent instead.
            if (!HasWhoStep || _who.ChosenCount == 0) return null;
            var full = FullCopies;
            // Two full copies are the threshold: with one, losing it loses the files; with none, a
            // file lives only on the PCs that opened it.
            if (full.Count >= 2) return null;
            if (full.Count == 0)
                return "Warning: no place would keep every file of this folder. A file would then exist only on the PCs that opened it. Tick the server or a cloud as well.";
            return "Warning: only one place would keep every file of this folder (" + full[0].Name + "). If it is lost, the files are lost. Tick a second place, such as a cloud.";
        }
    }

    /// <summary>The path typed or picked, before it is checked. What the Pick step remembers
    /// between visits, so leaving and coming back does not lose it.</summary>
    public string SourceText { get; private set; } = "";

    /// <summary>The one name typed or chosen, before it is checked.</summary>
    public string NameText => _nameText;

    private string _nameText = "";

    /// <summary>The checked source, or <c>null</c> while the source has not been accepted.</summary>
    public BringInSource? Source { get; private set; }

    /// <summary>Chosen on the Where step. Starts at what the source suggests; changing it
    /// rechecks.</summary>
    public BringInMode Mode { get; private set; }

    /// <summary>The reason this step stops you; <c>null</c> where it may carry on.</summary>
    public string? Error { get; private set; }

    /// <summary>What walking the source found, handed in by <see cref="ApplyScan"/>.
    /// Cleared whenever a new source is set.</summary>
    public MoveScan? Scan { get; private set; }

    /// <summary>Whether the context says this is the owner.</summary>
    public bool IsOwner => _ctx.IsOwner;

    /// <summary>The step's place in <see cref="Steps"/>, counted from one; past the
    /// summary, the last.</summary>
    public int StepNumber => Step > BringInStep.Summary ? StepCount : IndexOfStep(Step) + 1;

    /// <summary>"Step 1 of 5" and, past the confirmation, the step's own name.</summary>
    public string StepLabel => Step > BringInStep.Summary
        ? BringInText.StepTitle(Step)
        : "Step " + StepNumber + " of " + StepCount;

    private int IndexOfStep(BringInStep s)
    {
        var steps = Steps;
        for (int i = 0; i < steps.Count; i++) if (steps[i] == s) return i;
        // A step not in the list falls back to the last index; Back then moves to the step before
        // the last.
        return steps.Count - 1;
    }

    /// <summary>The heading above the step's controls.</summary>
    public string Title => BringInText.StepTitle(Step);

    /// <summary>May the user go back. The first step has nothing behind it, and once the
    /// work has started there is no going back.</summary>
    public bool CanBack => Step > BringInStep.Pick && Step <= BringInStep.Summary;

    /// <summary>The copy FloSync keeps on the server: the whole folder, or only
    /// placeholders. Starts as the whole folder.</summary>
    public string ServerCopy { get; private set; } = "full";

    /// <summary>Whether the server would keep only placeholders. Counted as a place for
    /// keeping a file only when it does not (<see cref="FullCopies"/>).</summary>
    public bool ServerHoldsPlaceholders => ServerCopy == "placeholders";

    /// <summary>True while a source that needs a scan has none yet.</summary>
    public bool NeedsScan => Source != null && Source.Mode != BringInMode.AlreadyOnQ && Scan == null;

    /// <summary>Whether this step gates on a scan at all. False for <c>AlreadyOnQ</c>,
    /// which has nothing to move.</summary>
    public bool ScanApplies => Source != null && Source.Mode != BringInMode.AlreadyOnQ;

    /// <summary>The path that will exist on Q:, once there is a source and a name.
    /// <c>null</c> while there is not.</summary>
    public string? TargetPath => Source == null || _nameText.Trim().Length == 0
        ? null
        : System.IO.Path.Combine(_ctx.RootFolder.TrimEnd('\\'), _nameText.Trim());

    /// <summary>Checks what was typed as a source and keeps it only where it is accepted;
    /// otherwise <see cref="Error"/> says why. The suggested name is taken only until
    /// <see cref="SetName"/> has been called, so careful work on the name is not overwritten
    /// by going back and choosing a folder again.</summary>
    public void SetSource(string text)
    {
        SourceText = text ?? "";
        var error = BringInChecks.CheckSource(text, _ctx, out var source);
        Error = error;
        // Cleared before the check, so even a refused source leaves no scan behind.
        Scan = null;                                // the old result is no record of this folder
        // A refused source drops the old one too, so Next on the Pick step cannot carry on with a
        // folder the text no longer names.
        if (error != null || source == null) { Source = null; return; }
        // Paths are compared ignoring case, so picking the same folder with other casing keeps the
        // current name.
        bool changed = Source == null || !string.Equals(Source.Path, source.Path, StringComparison.OrdinalIgnoreCase);
        Source = source;
        Mode = source.Mode;
        // The suggested name replaces the typed one only for a different folder and only while
        // SetName has never been called; once called, even with an empty string, the name is never
        // overwritten again.
        if (changed && !_nameEdited)
            _nameText = source.SuggestedName;
    }

    /// <summary>The walk of the source has finished, with what it found. Stores it, and on
    /// the Where step turns it into that step's answer.</summary>
    public void ApplyScan(MoveScan scan)
    {
        Scan = scan;
        if (Step == BringInStep.Where)
            Error = BringInChecks.ScanProblem(scan, Mode, _ctx, out _);
    }

    /// <summary>Forgets the walk's result; on the Where step the answer is cleared too.</summary>
    public void ClearScan()
    {
        Scan = null;
        if (Step == BringInStep.Where)
            Error = null;
    }

    /// <summary>Chosen as it is typed. Checked at <see cref="Next"/> like the other steps.</summary>
    public void SetName(string text)
    {
        _nameText = text ?? "";
        _nameEdited = true;
        if (Step == BringInStep.Name)
            Error = Source == null ? null : BringInChecks.CheckName(_nameText, Source, Mode, _ctx, out _);
    }

    /// <summary>Chosen as it is typed. Refused with the reason, when the choice is not one
    /// this PC can make. Needs a checked source.</summary>
    public void SetMode(BringInMode mode)
    {
        // Without a source the call does nothing and leaves Error untouched.
        if (Source == null) return;
        var error = BringInChecks.CheckMode(mode, Source, _ctx);
        // A refused mode keeps the previous Mode, so the Where step still holds a choice this PC
        // can make.
        if (error != null) { Error = error; return; }
        Mode = mode;
        Error = null;
    }

    /// <summary>Chosen on the Server copy step. Anything that does not normalise to a known
    /// value is the whole folder.</summary>
    public void SetServerCopy(string value) => ServerCopy = ServerCopyMode.Normalize(value) ?? "full";

    /// <summary>Checks the current step and moves to the next one where it passes. Returns
    /// whether it moved; where it did not, <see cref="Error"/> says why.</summary>
    public bool Next()
    {
        // The gate first, and in every step.
        var gate = BringInChecks.CheckAllowed(_ctx);
        if (gate != null) { Error = gate; return false; }

        switch (Step)
        {
            case BringInStep.Pick:
                // The remembered text is checked again, so a folder that changed since it was
                // typed is caught here.
                SetSource(SourceText);
                if (Source == null) return false;
                Step = BringInStep.Name;
                Error = null;
                return true;

            case BringInStep.Name:
                // Reaching Name without a source sends the wizard back to Pick rather than leaving
                // it stuck.
                if (Source == null) { Error = "Choose a folder."; Step = BringInStep.Pick; return false; }
                Error = BringInChecks.CheckName(_nameText, Source, Mode, _ctx, out var cleaned);
                if (Error != null) return false;
                // The cleaned name from the check replaces what was typed, so the target path and
                // request use exactly the checked name.
                _nameText = cleaned;
                Step = BringInStep.Where;
                return true;

            case BringInStep.Where:
                if (Source == null) return false;
                Error = BringInChecks.CheckMode(Mode, Source, _ctx);
                if (Error != null) return false;
                if (ScanApplies)
                {
                    // The scan arrives from outside through ApplyScan; until it does, Where cannot
                    // be left.
                    if (Scan == null) { Error = "Still checking the folder. One moment."; return false; }
                    Error = BringInChecks.ScanProblem(Scan, Mode, _ctx, out _);
                    if (Error != null) return false;
                }
                Step = BringInStep.ServerCopy;
                return true;

            case BringInStep.ServerCopy:
                Step = HasWhoStep ? BringInStep.Who : BringInStep.Summary;
                Error = null;
                // The Who step is entered even with no places, so the user sees why they cannot go
                // on rather than a skipped step.
                if (Step == BringInStep.Who && _who.Targets.Count == 0) Error = WhoNoPlacesText;
                return true;

            case BringInStep.Who:
                if (_who.Targets.Count == 0) { Error = WhoNoPlacesText; return false; }
                if (_who.ChosenCount == 0) { Error = WhoMustChooseText; return false; }
                Step = BringInStep.Summary;
                Error = null;
                return true;

            default:
                // Working and Done never move forward through Next; only Complete and
                // BackToSummary change them.
                return false;                       // already past the questions
        }
    }

    /// <summary>One step back, where <see cref="CanBack"/> allows it, with the error cleared.</summary>
    public void Back()
    {
        if (!CanBack) return;
        var i = IndexOfStep(Step);
        // The step before is looked up in Steps, so going back from Summary skips Who when there
        // is no Who step.
        Step = Steps[Math.Max(0, i - 1)];
        Error = null;
    }

    /// <summary>The plain-words summary shown before anything is done: source, chosen name,
    /// the effect of the Where choice, what the scan found, the server copy and, where it is
    /// asked, who gets the folder. Used on the Summary step.</summary>
    public IReadOnlyList<string> SummaryLines()
    {
        var lines = new List<string>();
        if (Source == null) return lines;
        var name = _nameText.Trim();
        lines.Add("Folder: " + Source.Path);
        lines.Add("Name: " + name);

        // The Where step, named, so what is about to happen matches what was chosen.
        switch (Mode)
        {
            case BringInMode.MoveIntoQ:
                lines.Add($"It will be moved into {TargetPath}. After every file has been checked in the new place, the old folder is removed.");
                break;
            case BringInMode.LinkInPlace:
                lines.Add($"It stays at {Source.Path} on this PC and shows as {TargetPath} here. Every other PC gets it as {TargetPath}.");
                break;
            default:
                lines.Add($"It stays where it is, on Q:.");
                break;
        }

        // Shown only for modes that move something; AlreadyOnQ has no scan to report.
        if (Scan != null && ScanApplies)
            lines.Add(Scan.Files.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + (Scan.Files.Count == 1 ? " file, " : " files, ") + FolderMover.Size(Scan.Bytes) + ".");
        lines.Add("Server copy: " + (ServerHoldsPlaceholders
            ? "Placeholders only on the server (for archives)"
            : "Full files on the server"));
        if (ServerHoldsPlaceholders)
            lines.Add("Warning: the files then live only in the cloud and on the PCs that keep them. The server holds no copy, so if no PC keeps a file and the cloud copy is lost, the file is lost.");

        if (HasWhoStep)
        {
            lines.Add(_who.SummaryLine());
            if (SensitiveWarning != null) lines.Add("Warning: " + SensitiveWarning);
            var copiesWarning = CopiesWarning;
            if (copiesWarning != null) lines.Add(copiesWarning);
        }
        return lines;
    }

    /// <summary>The request for the window to hand the folder on: the source, the name, the
    /// chosen <see cref="Mode"/>, the <see cref="ServerCopy"/> and, where asked, the ids of
    /// the places ticked. <c>null</c> while there is no source.</summary>
    public BringInRequest BuildRequest() => Source == null
        ? null!
        : new BringInRequest(Source.Path, _nameText.Trim(), Mode, ServerCopy,
            HasWhoStep ? ChosenTargets.Select(t => t.Id).ToList() : null);

    /// <summary>
    /// Confirms the summary and gives back the request (<see cref="BuildRequest"/>), or
    /// <c>null</c> when the wizard is not at the summary or there is nothing to bring.
    /// <para>Where there is a Who step, <c>Start</c> also checks that at least one place was
    /// ticked, and says so when none was.</para>
    /// </summary>
    public BringInRequest? Start()
    {
        if (Step != BringInStep.Summary || Source == null) return null;

        // The gate, re-read at the moment of the confirmation: things can have changed
        // while the wizard was open.
        var gate = BringInChecks.CheckAllowed(_ctx);
        if (gate != null) { Error = gate; return null; }

        // The ticks can change from outside after the Who step was passed, so an empty choice is
        // refused here too.
        if (HasWhoStep && _who.ChosenCount == 0)
        {
            Error = _who.Targets.Count == 0
                ? WhoNoPlacesText
                : WhoMustChooseText;
            return null;
        }
        // Set before the request is handed out, so Back is closed from then on and a second Start
        // returns null.
        Step = BringInStep.Working;
        Error = null;
        return BuildRequest();
    }

    /// <summary>The work is over and it succeeded.</summary>
    public void Complete() { if (Step == BringInStep.Working) Step = BringInStep.Done; }

    /// <summary>From the finished wizard back to the confirmation, so the person can go
    /// back with <see cref="Back"/> rather than starting again.</summary>
    public void BackToSummary()
    {
        if (Step == BringInStep.Done)
        {
            Step = BringInStep.Summary;
            Error = null;
        }
    }
}

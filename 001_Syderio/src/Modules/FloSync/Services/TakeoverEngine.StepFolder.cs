namespace Syderio.Modules.FloSync.Services;

public sealed partial class TakeoverEngine
{
    /// <summary>
    /// One folder's step of the take-over on this computer: Resilio is told to let go, the join
    /// machine decides from what the sync engine and the other computers report, the join's own
    /// conflict copies and this computer's local-only files are set aside before the folder
    /// sends, kept newer versions return once it does, and the result is recorded and published.
    /// The pass learns whether the folder may be set up and whether it only receives.
    /// </summary>
    private async Task StepFolderAsync(FloSyncFolder e, TakeoverContext c, TakeoverPass pass, CancellationToken ct)
    {
        var path = PathOf(e);
        // A path that is not an allowed FloSync path is never set up, let go or written.
        if (!FloSyncPathGuard.IsAllowedFolderPath(_site.FolderPathFor(e), _site, c.AllFolders ?? c.List))
        {
            pass.Held.Add(e.Id);
            LogOnce($"{e.Name}: the folder's path is not an allowed FloSync path, so the take-over waits.", warn: true);
            return;
        }
        // The owner finished the move: a normal FloSync folder now; Resilio stays away from it.
        if (TakeoverStatusFiles.IsFinished(StatusFolder(e.Id)))
        {
            EnsureLetGo(e, path);
            QuietAfterFinish(e, c);
            return;
        }

        var before = StateOf(e.Id);
        var st = ApplyNewDeviceRule(e, path, before);
        var letGo = EnsureLetGo(e, path);
        var from = (e.TakeoverFrom ?? "").Trim();
        var isSource = !string.IsNullOrEmpty(c.MyDeviceId) && string.Equals(from, c.MyDeviceId, StringComparison.OrdinalIgnoreCase);
        var configured = c.Configured.ContainsKey(e.Id);
        var statuses = ReadStatuses(e.Id);
        var sourceCard = statuses.FirstOrDefault(s => string.Equals(s.DeviceId, from, StringComparison.OrdinalIgnoreCase));
        var skipDir = WalkFilterFor(e, IgnorePatternsFor(e, FloSyncService.IgnorePatterns, ImportedIgnoreOf(e.Id)).ToList());

        JoinStatus? status = null;
        int scanPercent = -1;
        if (c.Api is not null)
        {
            if (configured) status = MapStatus(await c.Api.GetFolderStatusAsync(e.Id, ct).ConfigureAwait(false), path);
            scanPercent = ScanPercentFrom(await c.Api.GetScanProgressEventsAsync(ct).ConfigureAwait(false), e.Id, Now);
        }

        // A joining computer waits for the owner's copy, for builds running in the folder and, on
        // a normal computer, for the server.
        string? gate = isSource ? null : CodeTreeJoinGate(e, statuses, Directory.Exists(path), c, path);
        var sourceReady = gate is null && sourceCard?.Phase == TakeoverPhase.Source;
        var sourceConnected = isSource || c.Devices.Any(d => d.Online && string.Equals(d.DeviceId, from, StringComparison.OrdinalIgnoreCase));

        // While the folder only receives, the join's own conflict copies leave it: into the
        // holding place, or renamed away where there is none. What cannot move now is pending.
        var store = KeptStore(e, path);
        int pendingClashes = 0;
        if (configured && !isSource && st.IsReceiveOnly && Directory.Exists(path))
        {
            var shared = await SharedClashCopiesAsync(c.Api, e.Id, path, st, ct, skipDir).ConfigureAwait(false);
            if (store is not null)
            {
                var aside = SetAsideJoinClashes(path, st, shared, store, PointUtc(e), RoomFor(store), skipDir);
                st = st with { SetAside = st.SetAside.Concat(aside.Moved).ToList() };
                pendingClashes = aside.Pending;
                if (aside.Problem.Length > 0) LogOnce($"{e.Name}: {aside.Problem}", warn: true);
            }
            else
            {
                var renamed = RenameJoinClashes(path, st, ClashWho(c), shared, null, skipDir);
                st = st with { Clashes = st.Clashes.Concat(renamed.NewClashes).ToList() };
                pendingClashes = renamed.Locked;
            }
        }

        var step = TakeoverJoinMachine.Step(st, new JoinObservation(Now, letGo, TakeoverJoinMachine.DefaultLetGoWait,
            isSource, configured, sourceReady, sourceConnected, sourceCard?.Files ?? 0, status!, pendingClashes, scanPercent));
        var next = step.State;
        if (gate is not null && next.Phase == TakeoverPhase.WaitingForSource) next = next with { Reason = gate };

        // The first set-up records what was there before: Resilio's own ignore lines, and on a
        // joining computer the conflict copies that are the user's history.
        if (step.Action == JoinAction.AddFolder && !before.MayConfigure)
        {
            next = next with { ResilioIgnore = ResilioIgnoreImport.LinesFor(path) };
            if (!isSource) next = next with { PreExistingConflicts = ListSyncthingCopies(path, skipDir) };
        }

        // Before the folder sends, the files only this computer changed are set aside, so they do
        // not go out as everyone's newest version. A set-aside that is not complete holds the switch.
        if (step.Action == JoinAction.SwitchToSendReceive && (status?.LocalOnlyFiles ?? 0) > 0 && c.Api is not null)
        {
            var local = await SetAsideLocalOnlyAsync(c.Api, e.Id, path, store, PointUtc(e), ct, RoomFor(store)).ConfigureAwait(false);
            var setAside = next.SetAside.Concat(local.Moved).ToList();
            if (!local.Complete || local.Pending > 0 || local.Problem.Length > 0)
            {
                next = st with
                {
                    Phase = TakeoverPhase.Settling,
                    SetAside = setAside,
                    Reason = ReasonSettingAside,
                    Problem = local.Problem,
                };
                if (local.Problem.Length > 0) LogOnce($"{e.Name}: {local.Problem}", warn: true);
            }
            else next = next with { SetAside = setAside };
        }

        // Once the folder sends, a kept version that is newer than the file that took its name
        // takes its name back.
        if (next.Phase == TakeoverPhase.Done && store is not null && next.SetAside.Any(s => s.Kind == TakeoverSetAsideKind.WaitsToReturn))
        {
            var back = ReturnNewerVersions(path, next.SetAside, store, RoomFor(store));
            next = next with { SetAside = back.Items };
            foreach (var p in back.Problems) LogOnce($"{e.Name}: {p}", warn: true);
            if (back.Returned > 0) FloSyncLog.WriteInfo($"[FloSync] take-over of {e.Name}: {back.Returned} newer kept version(s) took their names back.");
        }

        if (next.Phase != before.Phase || step.ShownAgain)
            FloSyncLog.WriteInfo($"[FloSync] take-over of {e.Name}: {step.Text}");

        // What the folder setup of this pass may do with the folder.
        if (!next.MayConfigure) pass.Held.Add(e.Id);
        else if (next.IsReceiveOnly) pass.ReceiveOnly.Add(e.Id);

        lock (_lock)
        {
            Load();
            var stored = _states.TryGetValue(e.Id, out var existing) ? existing : new TakeoverStoredState { Name = e.Name };
            _states[e.Id] = stored with { Name = e.Name, State = next };
            _lastWalkUtc[e.Id] = Now;
            _lastPending[e.Id] = pendingClashes;
        }

        PublishStatus(e, next, status, c);
        if (status is not null) PublishSourceListIfDue(e, path, next, status, c);
        PublishServerListIfDue(e, path, next, status, c);
    }
}

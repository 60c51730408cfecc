using System.Net.Http;
using System.Runtime.CompilerServices;
using Syderio.Helpers;

namespace Syderio.Services.OwnerSetup;

/// <summary>
/// The outcome of one run: each row's result and whether the reserved row
/// went in, with counts per status.
/// </summary>
public sealed record ImportReport(IReadOnlyList<ImportItemResult> Items, bool ReservedRowOk)
{
    public int Created => Items.Count(i => i.Status == ImportStatus.Created);

    public int AlreadyThere => Items.Count(i => i.Status == ImportStatus.AlreadyThere);

    public int Failed => Items.Count(i => i.Status == ImportStatus.Failed);

    public int Skipped => Items.Count(i => i.Status == ImportStatus.Skipped);

    /// <summary>
    /// Skipped and already-there rows do not spoil the result; only a failure or a missing reserved
    /// row does.
    /// </summary>
    public bool AllOk => Failed == 0 && ReservedRowOk;
}

/// <summary>
/// Raised when the signed-in cloud company is not the one this setup was
/// started for.
/// </summary>
public sealed class OwnerSetupWrongCompanyException : InvalidOperationException
{
    public OwnerSetupWrongCompanyException()
        : base("The signed-in company is not the one this setup was started for, so nothing was saved.") { }
}

/// <summary>The shape the local database talks in.</summary>
public sealed record LocalProjectRow(
    string Name, string? Department, string Company, string? ProjectManager);

/// <summary>Result of one local add.</summary>
public sealed record LocalAddOutcome(string Name, int Id, bool Existed);

/// <summary>The company on the cloud, with its department if there is one.</summary>
public sealed record CloudCompany(Guid CompanyId, Guid? DepartmentId);

/// <summary>
/// Imports a list of projects and bookings into the local database and the
/// cloud. Before anything is written, the running cloud company must be the
/// one this was started for.
/// </summary>
public sealed class OwnerSetupImporter
{
    private readonly IOwnerSetupLocal _local;
    private readonly IOwnerSetupCloud _cloud;
    private readonly Guid _tenant;
    private readonly Func<Guid?> _currentTenant;
    private readonly string _companyName;
    private readonly string _ownerName;
    private readonly string _machine;
    private readonly Func<string, bool> _folderExists;

    public OwnerSetupImporter(
        IOwnerSetupLocal local,
        IOwnerSetupCloud cloud,
        Guid expectedTenant,
        Func<Guid?> currentTenant,
        string companyName,
        string ownerName,
        string machineName,
        Func<string, bool>? folderExists = null)
    {
        _local = local;
        _cloud = cloud;
        _tenant = expectedTenant;
        _currentTenant = currentTenant;
        // Names are trimmed once here so every later use sees the same text.
        _companyName = companyName.Trim();
        _ownerName = ownerName.Trim();
        // A blank machine name falls back to a readable label, so the completed request always
        // names some computer.
        _machine = string.IsNullOrWhiteSpace(machineName) ? "this computer" : machineName.Trim();
        // Tests can pass a fake folder check; without one the real file system is asked.
        _folderExists = folderExists ?? System.IO.Directory.Exists;
    }

    /// <summary>
    /// Imports the rows: each is added on this computer and created in the cloud under the same
    /// setup request id on every run, so a re-run finds its row rather than writing a second one.
    /// A booking run also makes sure of the cloud-only reserved row. The company is checked
    /// before anything is written and again before each row; a change of company stops the run
    /// with <see cref="OwnerSetupWrongCompanyException"/>.
    /// </summary>
    public async Task<ImportReport> ImportAsync(
        IReadOnlyList<ImportItem> items,
        IReadOnlyList<string>? projectRootFolders = null,
        CancellationToken ct = default)
    {
        EnsureRightCompany();
        var results = new ImportItemResult?[items.Count];
        bool anyBooking = items.Any(i => i.Kind == ImportKind.Booking);

        CloudCompany? company = await _cloud.ResolveCompanyAsync(_tenant, _companyName, ct).ConfigureAwait(false);
        if (company is null)
        {
            for (var i = 0; i < items.Count; i++)
                results[i] = new ImportItemResult(items[i].Name.Trim(), items[i].Kind, ImportStatus.Failed, CompanyNotFoundText);
            return Finish(items, results, !anyBooking);
        }

        IReadOnlyList<LocalAddOutcome> local;
        try
        {
            EnsureRightCompany();
            _local.EnsureCompanyDepartments(_companyName, items.Select(i => DepartmentFor(i.Kind)).Distinct());
            local = _local.AddProjects(items
                .Select(i => new LocalProjectRow(i.Name.Trim(), DepartmentFor(i.Kind), _companyName, _ownerName))
                .ToList());
            if (projectRootFolders is { Count: > 0 })
                _local.EnsureProjectRoots(projectRootFolders);
        }
        catch (OwnerSetupWrongCompanyException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Info("[OwnerSetup] The local project list refused the rows (" + ex.GetType().Name + ").");
            for (var i = 0; i < items.Count; i++)
                results[i] = new ImportItemResult(items[i].Name.Trim(), items[i].Kind, ImportStatus.Failed, LocalFailedText);
            return Finish(items, results, !anyBooking);
        }

        for (var i = 0; i < items.Count && i < local.Count; i++)
        {
            EnsureRightCompany();
            string name = items[i].Name.Trim();
            Guid requestId = OwnerSetupIds.RequestId(_tenant, name);
            CloudCreateResult made = await _cloud.CreateProjectAsync(requestId, name, company, ct).ConfigureAwait(false);
            switch (made.Kind)
            {
                case CloudCreateKind.Created:
                case CloudCreateKind.Replayed:
                    if (made.SetupRequestId is not null)
                        await TryCompleteAsync(requestId, ct).ConfigureAwait(false);
                    string? note = null;
                    if (!string.IsNullOrWhiteSpace(items[i].FolderLink) && made.ProjectId is Guid projectId)
                    {
                        string folder = items[i].FolderLink!.Trim();
                        note = !_folderExists(folder) ? "The linked folder is not there, so no link was kept."
                            : await TryLinkAsync(projectId, folder, ct).ConfigureAwait(false) ? null
                            : "The folder link could not be saved to your company.";
                    }
                    results[i] = new ImportItemResult(name, items[i].Kind,
                        local[i].Existed && made.Kind == CloudCreateKind.Replayed ? ImportStatus.AlreadyThere : ImportStatus.Created, note);
                    break;
                case CloudCreateKind.AlreadyExists:
                    results[i] = new ImportItemResult(name, items[i].Kind, ImportStatus.AlreadyThere);
                    break;
                case CloudCreateKind.Refused:
                    // A row the cloud refused is taken off this computer again when this run added
                    // it, so the two lists do not drift apart.
                    if (!local[i].Existed)
                    {
                        try { _local.RemoveProject(local[i].Id, local[i].Name); }
                        catch (Exception ex) { Logger.Info("[OwnerSetup] A refused row could not be taken back (" + ex.GetType().Name + ")."); }
                    }
                    results[i] = new ImportItemResult(name, items[i].Kind, ImportStatus.Failed, CloudRefusedText);
                    break;
                default:
                    // No answer: the row stays on this computer, and a re-run replays the same id.
                    results[i] = new ImportItemResult(name, items[i].Kind, ImportStatus.Failed, CloudUnknownText);
                    break;
            }
        }

        bool reservedOk = true;
        if (anyBooking)
        {
            EnsureRightCompany();
            CloudCreateResult reserved = await _cloud.CreateProjectAsync(
                OwnerSetupIds.RequestId(_tenant, BookingDefaults.UnallocatedCloudOnly),
                BookingDefaults.UnallocatedCloudOnly, company, ct).ConfigureAwait(false);
            reservedOk = reserved.Kind is CloudCreateKind.Created or CloudCreateKind.Replayed or CloudCreateKind.AlreadyExists;
        }
        return Finish(items, results, reservedOk);
    }

    // -- the guard -----------------------------------------------------------

    private void EnsureRightCompany()
    {
        // The run stops when no company is signed in, or when it is not the
        // one this was started for.
        var now = _currentTenant();
        // The empty-tenant check stops the run even when the signed-in value matches, so an unset
        // expected id can never count as the right company.
        if (now is null || now.Value != _tenant || _tenant == Guid.Empty)
            throw new OwnerSetupWrongCompanyException();
    }

    /// <summary>
    /// The department each kind goes under: "General" for a booking,
    /// "Projects" for anything else.
    /// </summary>
    private static string DepartmentFor(ImportKind kind) =>
        kind == ImportKind.Booking ? "General" : "Projects";

    private async Task<bool> TryCompleteAsync(Guid requestId, CancellationToken ct)
    {
        // Only network, timeout and IO failures turn into false; any other exception still reaches
        // the caller.
        try { return await _cloud.CompleteSetupRequestAsync(requestId, _machine, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return false;
        }
    }

    private async Task<bool> TryLinkAsync(Guid projectId, string folder, CancellationToken ct)
    {
        // Same rule as above: a failed link reports false instead of stopping the remaining rows.
        try { return await _cloud.LinkFolderAsync(_tenant, projectId, folder, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any row never reached is reported as failed rather than pending, so the
    /// owner sees it named instead of the screen hanging on it.
    /// </summary>
    private static ImportReport Finish(
        IReadOnlyList<ImportItem> items, ImportItemResult?[] results, bool reservedOk)
    {
        var outcomes = new List<ImportItemResult>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            // A null slot means the row was never reached, so it is reported as failed under its
            // trimmed name, or an empty name when none was given.
            outcomes.Add(results[i]
                ?? new ImportItemResult(items[i].Name?.Trim() ?? "", items[i].Kind,
                    ImportStatus.Failed, "Not done."));
        }
        return new ImportReport(outcomes, reservedOk);
    }

    // -- texts ---------------------------------------------------------------

    public const string CompanyNotFoundText =
        "Your company could not be found in the cloud. Check the connection and try again.";

    public const string LocalFailedText = "The project list on this computer could not be saved.";

    public const string CloudRefusedText = "The cloud refused this one.";

    public const string CloudUnknownText =
        "The cloud did not answer. Run the setup again to finish this one.";
}

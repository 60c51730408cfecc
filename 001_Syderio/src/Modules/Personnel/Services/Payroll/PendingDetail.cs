/*
 * A submitted change to one staff detail; Field and Label are both looked up from Change.
 */
namespace Syderio.Modules.Personnel.Services.Payroll;

public sealed record PendingDetail(
    Guid Id,
    Guid StaffId,
    ChangeField Change,
    string Value,
    DateTime SubmittedAtUtc)
{
    public DetailField Field => DetailChanges.PanelField(Change);
    public string Label => DetailChanges.Label(Change);
}

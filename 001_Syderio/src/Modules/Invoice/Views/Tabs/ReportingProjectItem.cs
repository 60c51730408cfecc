/*
 * Project option for reporting lists, displayed by its name through ToString.
 */
namespace Syderio.Modules.Invoice.Views.Tabs;

public class ReportingProjectItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public bool Active { get; set; }

    public override string ToString() => Name;
}

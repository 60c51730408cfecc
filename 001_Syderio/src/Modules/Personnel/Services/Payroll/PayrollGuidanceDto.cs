using Syderio.Services;

namespace Syderio.Modules.Personnel.Services.Payroll
{
    /// <summary>
    /// How deep the payroll help text goes.
    /// </summary>
    public enum PayrollHelpLevel { Layman, Accountant, Expert }

    /// <summary>Which set of statutory rules PayrollRules runs.</summary>
    public enum PayrollRuleMode { Sars, Workbook }

    /// <summary>What kind of director a person is, if any.</summary>
    public enum DirectorKind { None, Executive, NonExecutiveResident, NonExecutiveNonResident }

    /// <summary>Whether the employer is registered for VAT. Unsure is a caution, never an answer.</summary>
    public enum RegistrationStatus { Registered, NotRegistered, NotSure }
}

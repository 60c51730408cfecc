namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// One debit or credit line of a monthly salary journal.
/// </summary>
public sealed record JournalLine(string Entity, string Account, string Description,
    decimal Debit, decimal Credit);

/// <summary>
/// Where a month's salary journal is posted. Each account has a default name that can be
/// replaced to match the customer's chart of accounts.
/// </summary>
public sealed record SalaryJournalAccounts
{
    /// <summary>
    /// These defaults are the account names written into the journal and its CSV export, so a
    /// different chart of accounts needs its own names set here.
    /// </summary>
    public string SalariesExpense { get; init; } = "Salaries and wages";
    public string AllowancesExpense { get; init; } = "Non-taxable allowances";
    public string UifExpense { get; init; } = "UIF employer contribution";
    public string SdlExpense { get; init; } = "Skills development levy";
    public string PayePayable { get; init; } = "PAYE payable";
    public string UifPayable { get; init; } = "UIF payable";
    public string SdlPayable { get; init; } = "SDL payable";
    /// <summary>
    /// This credit receives the total net pay and is the account that balances the journal.
    /// </summary>
    public string NetPayControl { get; init; } = "Net pay control";
}

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>Who the EMP501 file is for and which software produced it.</summary>
public sealed record EasyFileEmployer
{
    /// <summary>
    /// Required, so a file cannot be described without the company's payroll setup.
    /// </summary>
    public required CompanyPayrollSetup Company { get; init; }

    /// <summary>The tax year the reconciliation covers.</summary>
    public int TransactionYear { get; init; }

    /// <summary>The month the reconciliation period ends in; defaults to <c>2</c>.</summary>
    public int PeriodMonth { get; init; } = 2;

    /// <summary>False for a file that is only being checked.</summary>
    public bool Live { get; init; }

    public string SoftwareProvider { get; init; } = "In-house";
    public string SoftwarePackage { get; init; } = "FloPay (Syderio)";
}

/// <summary>What the builder produces and whether it is ready to go onto the portal.</summary>
/// <remarks>The file is ready only when no problems were found; <see cref="LayoutToVerify"/> lists the parts of
/// the layout still to be checked against a file SARS has accepted.</remarks>
public sealed record EasyFileResult(string Csv, IReadOnlyList<string> Problems, IReadOnlyList<string> LayoutToVerify)
{
    /// <summary>
    /// Ready depends only on Problems; open layout checks do not block it.
    /// </summary>
    public bool Ready => Problems.Count == 0;
}

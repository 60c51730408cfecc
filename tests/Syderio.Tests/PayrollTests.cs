using Syderio.Data;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;
using Syderio.Modules.Personnel.Services.Payroll;
using Xunit;

namespace Syderio.Tests;

public class PayrollTests
{
    private static readonly PayrollTaxYear Year = new()
    {
        TaxYear = 2026,
        Brackets = [new TaxBracket(0m, 237_100m, 0m, 0.18m), new TaxBracket(237_100m, decimal.MaxValue, 42_678m, 0.26m)],
        PrimaryRebate = 17_235m,
    };

    private static PayrollRunEmployee March(string entity, string employee, decimal monthlyGross)
    {
        var result = PayrollCalculator.Calculate(Year,
            new PayPackage { MonthlyGross = monthlyGross, DateOfBirth = new DateOnly(1985, 6, 15) });
        return new PayrollRunEmployee
        {
            Entity = entity,
            EmployeeRef = employee,
            Line = result.Months.Single(m => m.CalendarMonth == 3),
        };
    }

    [Fact]
    public void PayRunOfTwoEmployeesGivesTheirPayeUifAndTheEmp201Totals()
    {
        var high = March("ACME", "E001", 20_000m);
        var low = March("acme", "E002", 10_000m);

        // 240 000 a year: 42 678 + 26% of 2 900, less the primary rebate, is 26 197 a year.
        Assert.Equal(26_197m / 12m, high.Line!.PayeSalary);
        Assert.Equal(177.12m, high.Line.UifEmployee);   // capped at the 17 712 ceiling
        Assert.Equal(363.75m, low.Line!.PayeSalary);      // 18% of 120 000 less the rebate, monthly
        Assert.Equal(100m, low.Line.UifEmployee);

        var emp201 = Assert.Single(PayrollReturns.Emp201([high, low], 2025, 3));
        Assert.Equal(("ACME", 2), (emp201.Entity, emp201.Employees));
        Assert.Equal(2_546.83m, emp201.Paye);
        Assert.Equal(300m, emp201.Sdl);
        Assert.Equal(277.12m, emp201.UifEmployee);
        Assert.Equal(277.12m, emp201.UifEmployer);
        Assert.Equal(3_401.07m, emp201.TotalDue);
    }

    [Fact]
    public void EasyFileValidatorPassesTheGoodLineAndFindsTheBrokenId()
    {
        const string employee =
            "3015,\"IRP5\",3020,\"A\",3025,2025,3030,\"Nkosi\",3040,\"Thabo\",3060,{1},3080,19850615,3100,0123456782," +
            "3136,\"0821234567\",3160,\"E00{0}\",3170,20240301,3180,20250228,3195,\"N\",3200,12.0000,3210,12.0000,3220,\"N\"," +
            "3214,\"Oak Street\",3285,\"ZA\",3279,\"N\",3288,1,3240,0," +
            "3601,240000,3699,240000,4102,30000.00,4141,3542.40,4142,2400.00,4149,35942.40,9999";
        var file = string.Join("\r\n",
            "2010,\"Acme Farming\",2015,\"TEST\",2020,7123456784,2022,\"L123456784\",2024,\"U123456784\",2025,\"Jan\"," +
            "2036,\"Smit\",2026,\"0211234567\",2029,\"FloPay (Syderio)\",2030,2025,2031,202502,2037,\"N\"," +
            "2064,\"Main Road\",2080,\"7600\",2081,\"ZA\",9999",
            "3010,\"712345678420250200000000000001\"," + string.Format(employee, 1, "8506155010083"),
            // The same record with the ID number's check digit one off.
            "3010,\"712345678420250200000000000002\"," + string.Format(employee, 2, "8506155010084"),
            "6010,3,6030,1103769.60,9999") + "\r\n";

        var finding = Assert.Single(EasyFileValidator.Validate(file));
        Assert.Equal(new EasyFileValidator.Finding(3, 3060, "ID number fails the modulus 13 check."), finding);
    }

    [Fact]
    public async Task DraftPayslipCarriesItsAllowanceAndMedicalCreditToTheIrp5AndThePdf()
    {
        var cloud = new CloudReplies(path => path switch
        {
            "/rest/v1/payroll_tax_year" => "[{\"tax_year\":2026,\"primary_rebate\":17235,\"uif_rate\":0.01,\"uif_monthly_ceiling\":17712,\"sdl_rate\":0.01,\"medical_credit_main\":364}]",
            "/rest/v1/payroll_tax_bracket" => "[{\"income_from\":0,\"income_to\":999999999,\"base_tax\":0,\"marginal_rate\":0.18}]",
            "/rest/v1/staff_pay_package" => "[{\"annual_gross_salary\":240000,\"nontax_allowance_monthly\":300,\"medical_aid_monthly\":2000,\"medical_main_beneficiaries\":1}]",
            _ => "[]",
        });
        var supabase = await cloud.SignedIn(new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db")), Guid.NewGuid());
        using var _ = CloudFake.Tenant(Guid.NewGuid());

        var row = await new PayslipService(supabase).ComputeDraftAsync(Guid.NewGuid(), 2025, 4);

        var month = PayslipMonth.FromBreakdown(row!.Period, row.Breakdown)!;
        var irp5 = TaxCertificateBuilder.Build(new CertificateEmployee(), [month], 2026, 2, "7123456784");
        Assert.Equal((300m, 364m), (irp5.Amount(3714), irp5.Amount(4116)));
        var run = FloPayContext.ToRunEmployee(row, "ACME").Line!;
        Assert.Equal((4, 300m), (run.CalendarMonth, run.NonTaxAllowance));
        Assert.Contains("<td>CELL PHONE ALLOWANCE</td><td class='num'></td><td class='num'></td><td class='num'>R 300.00</td>",
            PayslipPdf.BuildHtml("Acme", new StaffMember { Name = "Thabo" }, row, null));
    }

    /// <summary>Answers one path with a server error; every other request goes on to the cloud.</summary>
    private sealed class FailingPath(string path, HttpMessageHandler cloud) : DelegatingHandler(cloud)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            request.RequestUri!.AbsolutePath == path
                ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError))
                : base.SendAsync(request, ct);
    }

    [Fact]
    public async Task AFailedBracketReadGivesNoPayRatherThanPayWithoutTax()
    {
        var cloud = new CloudReplies(path => path switch
        {
            "/rest/v1/payroll_tax_year" => "[{\"tax_year\":2026,\"primary_rebate\":17235,\"uif_rate\":0.01,\"uif_monthly_ceiling\":17712,\"sdl_rate\":0.01}]",
            "/rest/v1/staff_pay_package" => "[{\"annual_gross_salary\":240000}]",
            _ => "[]",
        });
        var supabase = await cloud.SignedIn(new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db")), Guid.NewGuid());
        typeof(Syderio.Services.SupabaseClient).GetProperty("HttpHandlerOverride", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(supabase, new FailingPath("/rest/v1/payroll_tax_bracket", cloud));
        using var _ = CloudFake.Tenant(Guid.NewGuid());

        Assert.Null(await new PayrollDataService(supabase).ComputeAsync(Guid.NewGuid(), 2026));
    }
}

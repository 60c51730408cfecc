/*
 * Gathers the payroll settings that still need someone's attention, as FloPayUnknown entries, for
 * a company and for one employee. ForCompany runs a local Check over PAYE, UIF and SDL, which
 * appends to one shared list. It then adds a separate check of the UIF Department of Labour
 * reference. ForEmployee flags an unconfirmed director type, a travel allowance, and an import
 * from the workbook. Each call returns a new list, which is empty when nothing needs attention.
 */
namespace Syderio.Modules.Personnel.Services.Payroll;
public static class FloPayReadiness
{
    public static List<FloPayUnknown> ForCompany(CompanyPayrollSetup c, CompanyPayrollLevel level, decimal threshold)
    {
        var out_ = new List<FloPayUnknown>();
        // The "Not sure" case and the "not reviewed" case exclude each other, but the reference
        // test is separate. A registered, unreviewed tax with a blank reference therefore yields
        // two entries.
        void Check(string tax, RegistrationSetting s, RegistrationStatus effective, bool suggested)
        {
            if (effective == RegistrationStatus.NotSure)
                out_.Add(new FloPayUnknown(c.Code, tax,
                    $"{c.Code}: {tax} registration is \"Not sure\"; {tax} is still calculated."));
            else if (!s.Reviewed)
                out_.Add(new FloPayUnknown(c.Code, tax,
                    $"{c.Code}: {tax} is \"{FloPayDefaults.Label(effective)}\" by {(suggested ? "FloPay's suggestion" : "the standard setting")}, not yet confirmed."));
            // Only a Registered status needs a reference, so "Not sure" and not-registered skip
            // this test.
            if (effective == RegistrationStatus.Registered && string.IsNullOrWhiteSpace(s.Reference))
                out_.Add(new FloPayUnknown(c.Code, tax, c.Code + ": no " + tax + " reference number."));
        }

        Check("PAYE", c.Paye, FloPayDefaults.EffectivePaye(c), false);
        Check("UIF", c.Uif, FloPayDefaults.EffectiveUif(c), false);
        // suggested is true only when SDL has no explicit Status. The message then credits the
        // value computed from level and threshold.
        Check("SDL", c.Sdl, FloPayDefaults.EffectiveSdl(c, level, threshold), !c.Sdl.Status.HasValue);

        // UIF is monthly, declared to the Department of Labour — that takes its own reference,
        // and it checks out by a published check digit before anyone types it into the return.
        if (FloPayDefaults.EffectiveUif(c) != RegistrationStatus.NotRegistered)
        {
            // This runs for "Not sure" as well as Registered. A blank reference is reported;
            // otherwise the check digit is tested.
            if (string.IsNullOrWhiteSpace(c.Details.UifDolReference))
                out_.Add(new FloPayUnknown(c.Code, "UIF declaration",
                    c.Code + ": no Department of Labour UIF reference (e.g. 1234567/8) for the monthly UIF declaration."));
            else if (!PayrollReturns.ValidUifReference(c.Details.UifDolReference))
                out_.Add(new FloPayUnknown(c.Code, "UIF declaration",
                    c.Code + ": the Department of Labour UIF reference \"" + c.Details.UifDolReference + "\" fails its check digit."));
        }
        return out_;
    }

    public static List<FloPayUnknown> ForEmployee(EmployeePayrollSetup e, string name, bool hasTravelAllowance)
    {
        var out_ = new List<FloPayUnknown>();

        if (!e.DirectorReviewed)
            out_.Add(new FloPayUnknown(name, "Director type",
                name + ": director type is \"" + FloPayDefaults.Label(e.Director) + "\" by default, not yet confirmed."));

        // The rate in the message follows the flag: true shows 20%, false shows 80%.
        if (hasTravelAllowance && !e.TravelReviewed)
            out_.Add(new FloPayUnknown(name, "Travel allowance",
                name + ": travel allowance taxed at " + (e.TravelBusinessUse80 ? "20%" : "80%")
                + " by default; the 80% business-use logbook question is not yet answered."));

        if (e.ImportedFromWorkbook && hasTravelAllowance && !e.ImportReviewed)
            out_.Add(new FloPayUnknown(name, "Import",
                name + ": imported from the workbook; assumed the monthly gross already includes the car allowance. Please confirm."));

        return out_;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Syderio.Modules.Personnel.Services.Payroll
{
    /// <summary>
    /// The gaps in a person's payroll details, found the way the payroll reader would find them,
    /// before the month is run. This is what the approval queue reads, and what a payslip reader
    /// uses to ask.
    ///
    /// <para>Only details payroll cannot do without. An address or a next of kin is not on the
    /// list: payroll does not read them.</para>
    /// </summary>
    public sealed record MissingDetail(
        Guid StaffId,
        string Name,
        DetailField Field,
        string Message,
        PendingDetail? Pending = null)
    {
        /// <summary>The plain-English name of the field, for the request ("Please send your ...").</summary>
        public string FieldLabel => MissingDetails.Label(Field);

        /// <summary>
        /// The InfoPoint rule to open for this detail, as a help ID in the same addressing as F1
        /// and the Help button: the rule's UUID, or the topic's slash path.
        /// </summary>
        public string? HelpRuleId => MissingDetails.HelpRule(Field);
    }

    /// <summary>
    /// The detail checks, and the table the queue edits against. Pure functions over the copy.
    /// </summary>
    public static class MissingDetails
    {
        /// <summary>e@syFile's own labels for the account-type code (PAYE-BRS field 3240).</summary>
        public static readonly IReadOnlyList<(int Code, string Label)> BankAccountTypes =
        [
            (1, "Current / cheque"),
            (2, "Savings"),
            (3, "Transmission"),
            (4, "Bond"),
            (5, "Credit card"),
            (6, "Subscription share"),
            (7, "Foreign bank account"),
            (0, "Not paid by bank transfer"),
        ];

        /// <summary>The e@syFile label for a code ("" for an unknown code).</summary>
        public static string BankAccountTypeLabel(int code)
            => BankAccountTypes.FirstOrDefault(t => t.Code == code).Label ?? "";

        /// <summary>
        /// The account-type code for what is stored: accepts the code itself, the e@syFile label, or a
        /// close match ("Cheque", "Zero rated"). Null when the value matches no code at all.
        /// </summary>
        public static int? BankAccountTypeCode(string? stored)
        {
            // Null is treated as blank, so both give null.
            var s = (stored ?? "").Trim();
            if (s.Length == 0) return null;

            // A lone digit is taken as the code itself, but only 0 to 7 are codes, so "8" or "9"
            // gives null rather than falling through to the label matching below.
            if (s.Length == 1 && char.IsDigit(s[0]))
            {
                var c = s[0] - '0';
                return c <= 7 ? c : null;
            }

            // Over a list of tuples, FirstOrDefault returns a default tuple whose Label is null
            // when nothing matches. The null check below tells "no match" apart from a real entry.
            var exact = BankAccountTypes.FirstOrDefault(t => t.Label.Equals(s, StringComparison.OrdinalIgnoreCase));
            if (exact.Label != null) return exact.Code;

            // Close matches are tested in this order and the first hit wins. For example, "cash
            // savings" gives 0, not 2, and "foreign savings" gives 2, not 7. Moving a line changes
            // which code a mixed value gets.
            var lower = s.ToLowerInvariant();
            if (lower.Contains("not paid") || lower.Contains("cash")) return 0;
            if (lower.Contains("cheque") || lower.Contains("current")) return 1;
            if (lower.Contains("saving")) return 2;
            if (lower.Contains("transmission")) return 3;
            if (lower.Contains("bond")) return 4;
            if (lower.Contains("credit")) return 5;
            if (lower.Contains("share")) return 6;
            if (lower.Contains("foreign")) return 7;
            return null;
        }

        /// <summary>A plain name for the field, for the queue and the request message.</summary>
        public static string Label(DetailField f) => f switch
        {
            DetailField.IdOrPassport => "ID or passport number",
            DetailField.TaxNumber => "Income tax number",
            DetailField.DateOfBirth => "Date of birth",
            DetailField.EmploymentStart => "Employment start date",
            DetailField.BankAccountType => "Bank account type",
            DetailField.PassportCountry => "Passport country",
            DetailField.Company => "Company",
            DetailField.Banking => "Bank details",
            DetailField.Contact => "Contact details",
            _ => f.ToString(),
        };

        /// <summary>
        /// The InfoPoint rule that explains a detail within Syderio, or null when there is no rule
        /// for it: a guid, or a topic path like "payroll.paye.rebates".
        /// </summary>
        public static string? HelpRule(DetailField f) => f switch
        {
            // The ID number and the date of birth are what the SA age rebates are worked from.
            DetailField.IdOrPassport or DetailField.DateOfBirth => "payroll.paye.rebates",
            _ => null,
        };

        /// <summary>
        /// The detail's explanations for each help level (payroll.help_modes), keyed by the level.
        /// These are the built-in explanations.
        /// </summary>
        public static IReadOnlyDictionary<PayrollHelpLevel, string> BuiltInHelp(DetailField f) => f switch
        {
            DetailField.TaxNumber => Help(
                "The person's SARS income tax number (10 digits). It goes on their IRP5. Ask them, or let them type it in My Profile.",
                "Code 3100 on the IRP5 / IT3(a). Required when PAYE was deducted (code 4102 > 0). 10 digits starting 0, 1, 2, 3 or 9, SARS modulus 10 check digit.",
                "PAYE-BRS V21.2 field 3100; validation per BRS 8.1 (modulus 10, first digit replaced with 4)."),
            DetailField.EmploymentStart => Help(
                "The day the person started working for this company. It sets the start of the certificate period for a new starter.",
                "Used for the IRP5 period (codes 3170 / 3180) when the person started during the tax year, and for the employment history.",
                "Certificate period start = later of the tax year start, the employment start date and the first payslip month."),
            DetailField.BankAccountType => Help(
                "How the salary is paid: the type of bank account, or 'Not paid by bank transfer' if paid in cash.",
                "Code 3240 on the IRP5: 0 not paid electronically, 1 current/cheque, 2 savings, 3 transmission, 4 bond, 5 credit card, 6 subscription share, 7 foreign bank. Codes 1 to 6 also need the account number, branch code and holder (3241, 3242, 3245, 3246).",
                "PAYE-BRS V21.2 field 3240 (N1), conditional fields 3241 to 3246."),
            DetailField.PassportCountry => Help(
                "For someone without a South African ID: the country that issued the passport.",
                "Code 3075, ISO 3166 alpha-3 (for example ZWE), required with a passport number (3070).",
                "PAYE-BRS V21.2 field 3075, conditional on 3070."),
            DetailField.Company => Help(
                "Which company in the group employs this person. It decides which EMP201 and EMP501 they are on.",
                "The employing entity's PAYE, SDL and UIF references are used for this person's returns and certificate.",
                "Per-entity reconciliation: each PAYE reference files its own EMP201 / EMP501."),
            _ => Help(
                "The person's SA ID number or, for a foreign national, the passport number.",
                "Code 3060 (SA ID, modulus 13 check) or 3070 + 3075 (passport and country).",
                "PAYE-BRS V21.2 fields 3060 / 3070 / 3075."),
        };

        /// <summary>
        /// Every dictionary built here carries all three levels, so a lookup by level from
        /// BuiltInHelp always finds an entry.
        /// </summary>
        static IReadOnlyDictionary<PayrollHelpLevel, string> Help(string layman, string accountant, string expert)
            => new Dictionary<PayrollHelpLevel, string>
            {
                [PayrollHelpLevel.Layman] = layman,
                [PayrollHelpLevel.Accountant] = accountant,
                [PayrollHelpLevel.Expert] = expert,
            };

        /// <summary>Everything a person is missing: absent or failing, and not awaiting approval already.</summary>
        public static List<MissingDetail> For(PersonDetailFacts p, IEnumerable<PendingDetail>? pending = null)
        {
            var list = new List<MissingDetail>();

            var hasId = !string.IsNullOrWhiteSpace(p.IdNumber);
            var hasPassport = !string.IsNullOrWhiteSpace(p.PassportNumber);
            // The ID check digit is tested whenever an ID is present, even alongside a passport. A
            // passport number on its own is only tested for presence.
            if (!hasId && !hasPassport)
                Add(DetailField.IdOrPassport, "No ID or passport number.");
            else if (hasId && !EasyFileValidator.ValidIdNumber(p.IdNumber))
                Add(DetailField.IdOrPassport, "The ID number fails its check digit.");

            // The issuing country is only asked for when the passport stands in for a missing ID.
            // With an ID present, a passport without a country is not flagged.
            if (hasPassport && !hasId && string.IsNullOrWhiteSpace(p.PassportCountry))
                Add(DetailField.PassportCountry, "Passport number without the country that issued it.");

            if (string.IsNullOrWhiteSpace(p.TaxNumber))
                Add(DetailField.TaxNumber, "No income tax number.");
            else if (!EasyFileValidator.ValidTaxNumber(p.TaxNumber))
                Add(DetailField.TaxNumber, "The income tax number fails the SARS check.");

            var dob = ParseDate(p.DateOfBirth);
            // The date of birth from the ID is only worked out when there is an ID number. A
            // passport-only record has nothing to compare a typed date against.
            var dobFromId = hasId ? PayrollPersonFacts.DateOfBirthFrom(null, p.IdNumber) : null;
            // The checks run in this order and stop at the first that applies. A date that cannot
            // be read is reported before a missing one. "Missing" means neither a typed date nor
            // one from the ID. A mismatch is only tested when both exist.
            if (!string.IsNullOrWhiteSpace(p.DateOfBirth) && dob is null)
                Add(DetailField.DateOfBirth, "The date of birth is not a date (use yyyy-MM-dd).");
            else if (dob is null && dobFromId is null)
                Add(DetailField.DateOfBirth, "No date of birth, so the age rebates cannot be tested.");
            else if (dob is not null && dobFromId is not null && dob != dobFromId)
                Add(DetailField.DateOfBirth, "The date of birth does not match the ID number.");

            if (string.IsNullOrWhiteSpace(p.EmploymentStart))
                Add(DetailField.EmploymentStart, "No employment start date.");
            else if (ParseDate(p.EmploymentStart) is null)
                Add(DetailField.EmploymentStart, "The employment start date is not a date (use yyyy-MM-dd).");

            // A blank value and an unrecognised value both give a null code. The message tells the
            // two apart, so a cash-paid person is pointed to code 0 rather than left blank.
            if (BankAccountTypeCode(p.BankAccountType) is null)
                Add(DetailField.BankAccountType, string.IsNullOrWhiteSpace(p.BankAccountType)
                    ? "No bank account type (choose 'Not paid by bank transfer' if paid in cash)."
                    : "The bank account type is not one of the e@syFile types.");

            if (string.IsNullOrWhiteSpace(p.Company))
                Add(DetailField.Company, "No company set.");

            // What they asked to change and is waiting for: that is the information the reader
            // needs before the month is run, not something to ask for twice.
            foreach (var s in (pending ?? []).Where(s => s.StaffId == p.StaffId).OrderBy(s => s.SubmittedAtUtc))
            {
                // A pending change takes the place of the same field's unresolved gap, so the
                // field is not asked for twice. Banking and Contact are never replaced and are
                // always added as extra entries. Once an entry carries a Pending, it is no longer
                // matched, so a second submission for the same field is added alongside it, not
                // over it.
                var i = list.FindIndex(m => m.Field == s.Field && m.Pending is null
                                            && m.Field is not (DetailField.Banking or DetailField.Contact));
                // s.Label is lower-cased to sit inside the sentence; the person's name is used as
                // stored.
                var missing = new MissingDetail(p.StaffId, p.Name, s.Field,
                    $"{p.Name} asked to change the {s.Label.ToLowerInvariant()}; it waits for approval before payroll uses it.",
                    s);
                if (i >= 0) list[i] = missing; else list.Add(missing);
            }

            return list;

            // Add appends to the list above, so the gaps come out in the order the checks run.
            void Add(DetailField f, string message) => list.Add(new MissingDetail(p.StaffId, p.Name, f, message));
        }

        /// <summary>Every person's missing details, in name order.</summary>
        public static List<MissingDetail> ForAll(IEnumerable<PersonDetailFacts> people, IEnumerable<PendingDetail>? pending = null)
        {
            // The pending list is materialised once, because For walks it again for every person.
            // A lazy source would otherwise be enumerated once per person.
            var all = (pending ?? []).ToList();
            // The name order ignores case, so "adams" and "Adams" sort together. Each person's own
            // gaps keep the order For produced.
            return people.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                          .SelectMany(p => For(p, all)).ToList();
        }

        /// <summary>The fields a person submission can carry: name to column.</summary>
        public static readonly IReadOnlyDictionary<DetailField, string> SubmittableFields =
            new Dictionary<DetailField, string>
            {
                [DetailField.TaxNumber] = "tax_number",
                [DetailField.EmploymentStart] = "employment_start_date",
                [DetailField.BankAccountType] = "bank_account_type",
            };

        /// <summary>The field for a column name, or null when it is not one a person may submit.</summary>
        public static DetailField? FieldFromDb(string name)
            => SubmittableFields.FirstOrDefault(kv => kv.Value == name).Value is not null
                ? SubmittableFields.First(kv => kv.Value == name).Key
                : null;

        /// <summary>
        /// What to keep from a person's own entry: the digits of a tax number, a yyyy-MM-dd date, or
        /// one of e@syFile's bank account types (whatever the person typed, the code's own label).
        /// An error is a sentence to show them, never the value.
        /// </summary>
        public static (string? Value, string? Error) NormaliseSubmission(
            DetailField field, string? raw, DateOnly? today = null)
        {
            var s = (raw ?? "").Trim();
            // Passing today fixes the plausibility window. Without it, the window moves with the
            // machine's local date.
            var now = today ?? DateOnly.FromDateTime(DateTime.Today);

            switch (field)
            {
                case DetailField.TaxNumber:
                    // Only the digits are kept, so spaces or dashes typed between them are
                    // accepted. Check-digit validity is still decided on the digits alone.
                    var digits = new string(s.Where(char.IsDigit).ToArray());
                    return EasyFileValidator.ValidTaxNumber(digits)
                        ? (digits, null)
                        : (null, "That is not a valid SARS income tax number (10 digits; please check it against a SARS letter or eFiling).");

                case DetailField.EmploymentStart:
                    var d = ParseDate(s);
                    if (d is not { } date) return (null, "Type the date as yyyy-MM-dd, for example 2024-03-01.");
                    // The start date must be in 1950 or later and no more than three months ahead.
                    // With today as 2025-01-15, the latest accepted date is 2025-04-15; 2025-04-16
                    // is refused.
                    if (date.Year < 1950 || date > now.AddMonths(3))
                        return (null, "That start date is not plausible.");
                    // The date is written back in the invariant yyyy-MM-dd form, the only form
                    // ParseDate reads.
                    return (date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);

                case DetailField.BankAccountType:
                    // Anything that matches no code, including blank, is refused here, so a
                    // submission can never store an unknown type.
                    if (BankAccountTypeCode(s) is not { } code) return (null, "Choose one of the account types.");
                    // The label is stored, not the code. For example, "cheque" is stored as
                    // "Current / cheque", which BankAccountTypeCode maps back to 1 by exact match.
                    return (BankAccountTypeLabel(code), null);

                default:
                    // Only the fields in SubmittableFields have a case. Any other field is
                    // refused, whatever value is sent.
                    return (null, "This detail cannot be submitted from My Profile.");
            }
        }

        /// <summary>A yyyy-MM-dd date, or null when it is not one. The stored form is always yyyy-MM-dd.</summary>
        public static DateOnly? ParseDate(string? s)
            => DateOnly.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d : null;
    }
}

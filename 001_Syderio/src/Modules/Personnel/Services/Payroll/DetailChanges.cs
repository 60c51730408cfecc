using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Syderio: asking to change one of your own details and getting it approved.
///
/// Holds the rules for such a change: how each detail is named, checked and
/// masked, who approves it, which bank changes are recent enough to flag before a
/// pay run, and the text of the emails to the approver and to the employee.
///
/// Everything here is pure, so it runs without a screen.
/// </summary>
public static class DetailChanges
{
    /// <summary>
    /// First name of the approver chosen when none is saved. Kept as a name, not an
    /// id, because the staff list may not contain that person at all: the lookup
    /// has to fail safely, not crash.
    /// </summary>
    public const string PreferredApproverFirstName = "Lorna";

    /// <summary>Days a bank change stays "recent".</summary>
    public const int RecentBankChangeDays = 45;

    /// <summary>
    /// The word the user must type to confirm a bank change.
    /// </summary>
    public const string BankConfirmWord = "BANK";

    /// <summary>Where in the app a requested change is approved.</summary>
    public const string ApproveWhere = "Open Syderio > Sensitive > Missing details to approve";

    /// <summary>
    /// Turns the word stored in the table back into a field, or null for one this
    /// build does not know. Unknown is refused, never guessed.
    /// </summary>
    public static ChangeField? FromDb(string name)
    {
        // Matching is exact and case-sensitive; a word not in the table gives null.
        foreach (KeyValuePair<ChangeField, string> pair in DbNames)
            if (pair.Value == name) return pair.Key;
        return null;
    }

    /// <summary>The name a payroll clerk and an approver both read, never a column name.</summary>
    public static string Label(ChangeField f) => f switch
    {
        ChangeField.BankName => "Bank name",
        ChangeField.BranchCode => "Branch code",
        ChangeField.AccountNumber => "Bank account number",
        ChangeField.AccountHolder => "Account holder",
        ChangeField.BankAccountType => "Bank account type",
        ChangeField.IdNumber => "SA ID number",
        ChangeField.PassportNumber => "Passport number",
        ChangeField.PassportCountry => "Passport country",
        ChangeField.TaxNumber => "Income tax number",
        ChangeField.DateOfBirth => "Date of birth",
        ChangeField.EmploymentStart => "Employment start date",
        ChangeField.Phone => "Phone number",
        ChangeField.Email => "Email address",
        ChangeField.StreetAddress => "Street address",
        ChangeField.Suburb => "Suburb",
        ChangeField.City => "City",
        ChangeField.PostalCode => "Postal code",
        _ => f.ToString()
    };

    /// <summary>
    /// The bank fields; a change to any of them triggers the bank warnings and the employee email.
    /// </summary>
    public static bool IsBank(ChangeField f) => f is ChangeField.BankName or ChangeField.BranchCode
        or ChangeField.AccountNumber or ChangeField.AccountHolder or ChangeField.BankAccountType;

    /// <summary>
    /// The fields whose value is shown masked to its last three characters rather than as
    /// "(changed)".
    /// </summary>
    public static bool IsNumber(ChangeField f) => f is ChangeField.BranchCode or ChangeField.AccountNumber
        or ChangeField.IdNumber or ChangeField.PassportNumber or ChangeField.TaxNumber
        or ChangeField.DateOfBirth or ChangeField.Phone;

    /// <summary>The page a detail is approved on, so no second set of rules exists here.</summary>
    public static DetailField PanelField(ChangeField f) => f switch
    {
        ChangeField.TaxNumber => DetailField.TaxNumber,
        ChangeField.EmploymentStart => DetailField.EmploymentStart,
        ChangeField.BankAccountType => DetailField.BankAccountType,
        ChangeField.DateOfBirth => DetailField.DateOfBirth,
        ChangeField.PassportCountry => DetailField.PassportCountry,
        ChangeField.IdNumber or ChangeField.PassportNumber => DetailField.IdOrPassport,
        _ when IsBank(f) => DetailField.Banking,
        _ => DetailField.Contact
    };

    /// <summary>
    /// How a value is shown to the approver. A number-like value (bank number, ID
    /// number, tax number, phone, date of birth) is shown masked down to its last
    /// three characters. Any other value is shown only as "(changed)".
    /// </summary>
    public static string Mask(ChangeField f, string? value)
    {
        // Blank is checked before the field type, so an empty value reads "(empty)" even for a
        // field that would otherwise show "(changed)".
        if (string.IsNullOrWhiteSpace(value)) return "(empty)";
        if (!IsNumber(f)) return "(changed)";
        // Separators are dropped before taking the last three, so "082 123 4567" shows as "••••
        // 567". A value of three characters or fewer is fully hidden.
        string digits = new(value.Where(char.IsLetterOrDigit).ToArray());
        return digits.Length <= 3 ? "•••" : "•••• " + digits[^3..];
    }

    /// <summary>
    /// Checks and normalises a value before it is saved, reusing MissingDetails for
    /// the tax number, start date, account type and date parsing. The error is the
    /// reason, so a clerk is told what is wrong rather than shown "Error".
    /// </summary>
    public static (string value, string? error, string? note) Normalise(ChangeField f, string? raw, DateOnly? today = null)
    {
        string s = (raw ?? "").Trim();
        // Keeps digits only, so spaces, dashes and brackets typed by the user are dropped.
        static string Digits(string v) => new(v.Where(char.IsDigit).ToArray());
        // Passing today makes the age and date checks repeatable in tests.
        DateOnly now = today ?? DateOnly.FromDateTime(DateTime.Today);

        // Blank or whitespace-only input is refused for every field before any field rule runs.
        if (s.Length == 0)
            return (null!, "Type a value first.", null);

        switch (f)
        {
            case ChangeField.BankName or ChangeField.AccountHolder:
                if (s.Length > 80) return (null!, "That is too long.", null);
                return (s, null, null);

            case ChangeField.BranchCode:
                {
                    string code = Digits(s);
                    // The second test rejects letters or other marks mixed into the code: "632
                    // 005" passes because only spaces are removed before comparing, while
                    // "632-005" fails because the dash is not a digit.
                    if (code.Length != 6 || code.Length != s.Replace(" ", "").Length)
                        return (null!, "A branch code has exactly 6 digits.", null);
                    // An unknown code is still accepted with a note, never refused, so a valid
                    // branch-specific code is not blocked.
                    string? note = UniversalBranchCodes.TryGetValue(code, out string? bank)
                        ? "Universal branch code of " + bank + "."
                        : "Not a universal branch code of a main bank: check it with the bank letter.";
                    return (code, null, note);
                }

            case ChangeField.AccountNumber:
                {
                    string d = Digits(s);
                    // Only spaces and dashes are allowed as separators; any other character makes
                    // the digit count differ and the value is refused.
                    if (d.Length != s.Replace(" ", "").Replace("-", "").Length)
                        return (null!, "An account number has digits only.", null);
                    if (d.Length is < 6 or > 16)
                        return (null!, "An account number has 6 to 16 digits.", null);
                    // A value made of one repeated digit, such as 000000, passes the length check
                    // but is refused here.
                    if (d.All(c => c == d[0]))
                        return (null!, "That account number is not real.", null);
                    // The success note is always returned, so the clerk is told the number was
                    // only shape-checked.
                    return (d, null, "The bank's own check-digit test is not run here: confirm the number with the person by phone and against a bank letter.");
                }

            case ChangeField.BankAccountType:
                {
                    int? code = MissingDetails.BankAccountTypeCode(s);
                    if (code is null) return (null!, "Choose one of the account types.", null);
                    // Stored as the shared label, so every spelling the lookup accepts is saved
                    // the same way.
                    return (MissingDetails.BankAccountTypeLabel(code.Value), null, null);
                }

            case ChangeField.IdNumber:
                {
                    string d = Digits(s);
                    if (!EasyFileValidator.ValidIdNumber(d))
                        return (null!, "That is not a valid South African ID number (13 digits, check digit).", null);
                    // The check digit alone does not prove a real date, so the first six digits
                    // are parsed as a birth date as well.
                    if (PayrollPersonFacts.DateOfBirthFrom(null, d, now) is null)
                        return (null!, "The first 6 digits of that ID number are not a date.", null);
                    return (d, null, null);
                }

            case ChangeField.PassportNumber:
                if (!Regex.IsMatch(s, @"^[A-Za-z0-9]{5,20}$"))
                    return (null!, "A passport number has 5 to 20 letters and digits.", null);
                // Upper-cased so the same passport number typed in either case is stored once.
                return (s.ToUpperInvariant(), null, null);

            case ChangeField.PassportCountry:
                if (!Regex.IsMatch(s, @"^[A-Za-z]{3}$"))
                    return (null!, "Use the 3-letter country code from the passport, for example ZWE.", null);
                return (s.ToUpperInvariant(), null, null);

            case ChangeField.TaxNumber:
                {
                    var (value, error) = MissingDetails.NormaliseSubmission(DetailField.TaxNumber, s, now);
                    return (value, error, null);
                }

            case ChangeField.DateOfBirth:
                {
                    DateOnly? d = MissingDetails.ParseDate(s);
                    if (d is not { } date)
                        return (null!, "Type the date as yyyy-MM-dd, for example 1990-05-21.", null);
                    // Rejects anyone born before 1920 or younger than 14 on the given day; passing
                    // today lets tests fix that day.
                    if (date.Year < 1920 || date > now.AddYears(-14))
                        return (null!, "That date of birth is not plausible.", null);
                    // Stored in one invariant format whatever format was typed.
                    return (date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null, null);
                }

            case ChangeField.EmploymentStart:
                {
                    var (value, error) = MissingDetails.NormaliseSubmission(DetailField.EmploymentStart, s, now);
                    return (value, error, null);
                }

            case ChangeField.Phone:
                {
                    string d = Digits(s);
                    // An international form such as +27 82 123 4567 gives 11 digits starting 27;
                    // dropping the 27 and prefixing 0 gives 0821234567, so both forms are stored
                    // the same way.
                    if (s.StartsWith('+') && d.StartsWith("27") && d.Length == 11) d = "0" + d[2..];
                    if (d.Length != 10 || d[0] != '0')
                        return (null!, "Use a South African number of 10 digits starting with 0, for example 082 123 4567.", null);
                    return (d, null, null);
                }

            case ChangeField.Email:
                if (!Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") || s.Length > 120)
                    return (null!, "That is not an email address.", null);
                // Stored in lower case so the same address typed differently compares equal.
                return (s.ToLowerInvariant(), null, null);

            case ChangeField.StreetAddress or ChangeField.Suburb or ChangeField.City:
                if (s.Length > 100) return (null!, "That is too long.", null);
                return (s, null, null);

            case ChangeField.PostalCode:
                if (!Regex.IsMatch(s, @"^[0-9]{4}$"))
                    return (null!, "A South African postal code has 4 digits.", null);
                return (s, null, null);
        }
        // Reached only for a field with no case above, so a new enum member is refused until a
        // rule is added.
        return (null!, "This detail cannot be changed here.", null);
    }

    /// <summary>
    /// The approver who gets the emails. A saved approver is used while active with
    /// sensitive-HR rights (or owner); otherwise the preferred approver if she is
    /// allowed, else the owner. Any fallback comes with a caveat, because that is
    /// the case the clerk needs to be told about.
    /// </summary>
    public static ApproverDecision ChooseApprover(IReadOnlyList<ApproverCandidate> people, Guid? saved)
    {
        // An owner is allowed even without sensitive-HR rights, but only while active.
        static bool Ok(ApproverCandidate c) => c.Active && (c.HasSensitiveHr || c.IsOwner);
        ApproverCandidate? owner = people.FirstOrDefault(c => c.IsOwner && c.Active);

        // A saved approver wins only while allowed; otherwise the fallback is the preferred person
        // if allowed, else the active owner, and a caveat is always returned.
        if (saved is { } id)
        {
            ApproverCandidate? chosen = people.FirstOrDefault(c => c.StaffId == id);
            if (chosen is not null && Ok(chosen))
                return new ApproverDecision(chosen, null);
            ApproverCandidate? fallback = PreferredOrOwner(people, owner, Ok);
            // The caveat names the fallback or "nobody" when neither the preferred person nor an
            // active owner exists, so a null approver is reported, not hidden.
            return new ApproverDecision(fallback, $"The chosen approver ({chosen?.Name ?? "no longer on the staff list"}) has no sensitive-HR rights now, so the emails go to {fallback?.Name ?? "nobody"}.");
        }

        // Matches on the start of the full name, ignoring case, and takes the first such person in
        // list order.
        ApproverCandidate? preferred = people.FirstOrDefault(c => c.Name.StartsWith(PreferredApproverFirstName, StringComparison.OrdinalIgnoreCase));
        if (preferred is not null && Ok(preferred))
            return new ApproverDecision(preferred, null);
        // With no saved approver the owner may be null here when there is no active owner.
        return new ApproverDecision(owner, preferred is null
            ? "Lorna is not on the staff list, so the owner gets the emails."
            : preferred.Name + " has no sensitive-HR rights, so the owner gets the emails. Give her the rights or choose another approver.");
    }

    private static ApproverCandidate? PreferredOrOwner(IReadOnlyList<ApproverCandidate> people, ApproverCandidate? owner, Func<ApproverCandidate, bool> ok)
    {
        // Unlike the no-saved-approver path, this lookup skips a matching person who lacks rights
        // and keeps looking.
        ApproverCandidate? preferred = people.FirstOrDefault(c => c.Name.StartsWith(PreferredApproverFirstName, StringComparison.OrdinalIgnoreCase) && ok(c));
        return preferred ?? owner;
    }

    /// <summary>
    /// People whose bank details were approved within the window, newest change per
    /// person. Changing a bank account is the instruction for a salary to go to the
    /// wrong account, so a run in the days after it is exactly when this should show.
    /// </summary>
    public static List<BankChangeRecord> RecentBankChanges(IEnumerable<BankChangeRecord> approved, DateTime runUtc, int days = RecentBankChangeDays)
        => approved
            .Where(a => a.ApprovedAtUtc <= runUtc && a.ApprovedAtUtc > runUtc.AddDays(-days))
            .GroupBy(a => a.StaffId)
            .Select(g => g.OrderByDescending(a => a.ApprovedAtUtc).First())
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static string BankFlagMessage(BankChangeRecord r)
        => $"{r.Name}'s bank details were changed on {r.ApprovedAtUtc.ToLocalTime():d MMM yyyy}. Before paying, phone {r.Name} on a number you already had to confirm the new account.";

    /// <summary>
    /// The mail to the approver. It carries no password, it points at where the
    /// approval happens, and it says plainly that nothing changes by being read.
    /// </summary>
    public static DetailChangeEmail ApproverEmail(string approverEmail, string approverName, string requester, IReadOnlyList<(ChangeField Field, string Value)> changes)
    {
        // Values are masked before they enter the mail, so the full number never appears in either
        // email.
        var lines = changes.Select(c => Label(c.Field) + ": " + Mask(c.Field, c.Value)).ToList();
        // Any bank field in the request adds the phone-back warning and makes the subject say bank
        // details.
        bool bank = changes.Any(c => IsBank(c.Field));
        var body = new StringBuilder();
        body.AppendLine($"Hi {approverName},").AppendLine();
        body.AppendLine($"{requester} asked to change these details in Syderio:");
        foreach (string l in lines) body.AppendLine("- " + l);
        body.AppendLine();
        if (bank)
        {
            body.AppendLine("This includes bank details. Phone the person on a number you already had before you approve, never one given in the request.").AppendLine();
        }
        body.AppendLine("Open Syderio > Sensitive > Missing details to approve.");
        body.AppendLine("Nothing reaches payroll until it is approved.");
        // Bank wins over a single-field subject; one non-bank field uses its label in lower case,
        // several use "staff details".
        string subject = "Syderio: " + requester + " asked to change " + (bank ? "bank details" : changes.Count == 1 ? Label(changes[0].Field).ToLowerInvariant() : "staff details");
        return new DetailChangeEmail(approverEmail, approverName, subject, body.ToString(), ToHtml(body.ToString()));
    }

    /// <summary>
    /// The mail to the employee whose value would change, with a warning: if they
    /// did not ask for it, someone may be trying to have their salary paid elsewhere.
    /// </summary>
    public static DetailChangeEmail EmployeeConfirmation(string emailOnFile, string name, IReadOnlyList<(ChangeField Field, string Value)> changes)
    {
        var body = new StringBuilder();
        body.AppendLine($"Hi {name},").AppendLine();
        body.AppendLine("A change to your details was asked for in Syderio:");
        foreach (var c in changes) body.AppendLine($"- {Label(c.Field)}: {Mask(c.Field, c.Value)}");
        body.AppendLine();
        body.AppendLine("If this was you, there is nothing to do: it waits for approval.");
        // Sent to the address on file, not a new one from the request, so the warning reaches the
        // person the change targets.
        body.AppendLine("If this was NOT you, tell the office at once by phone. Someone may be trying to have your salary paid into another account.");
        return new DetailChangeEmail(emailOnFile, name, "Syderio: a change to your details was asked for", body.ToString(), ToHtml(body.ToString()));
    }

    /// <summary>
    /// A bank or email change needs the employee told, since both can redirect pay or the mail that
    /// would warn them.
    /// </summary>
    public static bool NeedsEmployeeConfirmation(IEnumerable<ChangeField> fields)
        => fields.Any(f => IsBank(f) || f == ChangeField.Email);

    private static string ToHtml(string text)
        => "<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px\">"
           + string.Join("<br>", text.TrimEnd().Split('\n').Select(l => WebUtility.HtmlEncode(l.TrimEnd('\r'))))
           + "</div>";

    // ----- What the table calls what ------------------------------------------

    /// <summary>The word stored in the table for each field.</summary>
    public static readonly IReadOnlyDictionary<ChangeField, string> DbNames = new Dictionary<ChangeField, string>
    {
        [ChangeField.BankName] = "bank_name",
        [ChangeField.BranchCode] = "branch_code",
        [ChangeField.AccountNumber] = "account_number",
        [ChangeField.AccountHolder] = "account_holder",
        [ChangeField.BankAccountType] = "bank_account_type",
        [ChangeField.IdNumber] = "id_number",
        [ChangeField.PassportNumber] = "passport_number",
        [ChangeField.PassportCountry] = "passport_country",
        [ChangeField.TaxNumber] = "tax_number",
        [ChangeField.DateOfBirth] = "date_of_birth",
        [ChangeField.EmploymentStart] = "employment_start_date",
        [ChangeField.Phone] = "phone",
        [ChangeField.Email] = "email",
        [ChangeField.StreetAddress] = "street_address",
        [ChangeField.Suburb] = "suburb",
        [ChangeField.City] = "city",
        [ChangeField.PostalCode] = "postal_code"
    };

    /// <summary>
    /// The South African universal branch codes of the main retail banks. A bank is
    /// identified from these, and a code that is not one of them is not rejected,
    /// only noted: this list can go stale.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> UniversalBranchCodes = new Dictionary<string, string>
    {
        ["632005"] = "Absa",
        ["470010"] = "Capitec",
        ["250655"] = "FNB",
        ["198765"] = "Nedbank",
        ["051001"] = "Standard Bank",
        ["580105"] = "Investec",
        ["678910"] = "TymeBank",
        ["430000"] = "African Bank",
        ["679000"] = "Discovery Bank",
        ["462005"] = "Bidvest Bank",
        ["450105"] = "Mercantile Bank",
        ["410506"] = "Old Mutual"
    };
}

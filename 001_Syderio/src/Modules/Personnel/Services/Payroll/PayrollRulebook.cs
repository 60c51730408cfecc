using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// The rulebook: the values FloPay works from, held as JSON files in the payroll
/// rules folder.
///
/// A rule changes over time - SARS changes a rebate, a threshold, a contribution
/// rate. Each rule is therefore a list of VERSIONS, each for a tax year or
/// effective from a date, with its own help text. A tax year is built from the
/// version in force for THAT year - recalculating an old payslip uses the rules of
/// that year, not today's. A new tax year is a new version in the file, and the
/// program needs no new release.
///
/// How the engine is protected from a bad or missing rulebook:
///  1. ERRORS - if a needed rule is missing, has no version for the year, or a
///     value in it cannot be read, the tax year's tables are UNAVAILABLE and
///     payroll stops rather than guesses.
///  2. FALL-OPENS THAT ARE NOT SILENT - an optional rule that is missing or has no
///     version for the year (travel, retirement fund, director treatment) falls
///     back to the built-in default AND says so. uncertain: true, a review status
///     that is not checked/verified, a rule id that appears twice and a file that
///     cannot be read are warnings SO THEY ARE SEEN.
///  3. ERRORS AND WARNINGS ARE SEPARATE - warnings are shown and carried forward;
///     errors make the tax year unavailable.
/// </summary>
public sealed class PayrollRulebook
{
    public const string Schema = "flobooks-rulebook/1";

    // The rule ids the engine works from.
    public const string IdBrackets = "payroll.paye.brackets";
    public const string IdRebates = "payroll.paye.rebates";
    public const string IdThresholds = "payroll.paye.thresholds";
    public const string IdMedical = "payroll.paye.medical_credit";
    public const string IdRetirement = "payroll.paye.retirement_deduction";
    public const string IdTravel = "payroll.travel.inclusion_rate";
    public const string IdUifRate = "payroll.uif.rate";
    public const string IdUifCeiling = "payroll.uif.ceiling";
    public const string IdSdlRate = "payroll.sdl.rate";
    public const string IdDirectors = "payroll.directors.paye_uif_sdl";
    public const string IdIrp5Codes = "payroll.returns.irp5_codes";

    /// <summary>The last month of the interim tax certificate period (March to August).</summary>
    public const int InterimPeriodMonth = 8;
    /// <summary>The last month of the annual tax certificate period (March to February).</summary>
    public const int AnnualPeriodMonth = 2;

    readonly Dictionary<string, JsonElement> _rules = new(StringComparer.OrdinalIgnoreCase);
    readonly List<JsonDocument> _docs = [];
    readonly List<string> _loadWarnings = [];

    /// <summary>Problems found while reading the files - surfaced by the health
    /// check, so a malformed file is seen rather than quietly ignored.</summary>
    public IReadOnlyList<string> LoadWarnings => _loadWarnings;

    /// <summary>Every rule id in the rulebook.</summary>
    public IReadOnlyCollection<string> RuleIds => _rules.Keys;

    PayrollRulebook() { }

    /// <summary>Read every *.json file in the folder, in name order.</summary>
    public static PayrollRulebook LoadFolder(string payrollFolder)
    {
        var book = new PayrollRulebook();
        if (!Directory.Exists(payrollFolder)) { book._loadWarnings.Add($"Rulebook folder not found: {payrollFolder}"); return book; }
        // Files are read in case-insensitive name order, and that order decides which duplicate
        // rule is kept.
        foreach (var file in Directory.EnumerateFiles(payrollFolder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            book.AddJson(File.ReadAllText(file), Path.GetFileName(file));
        return book;
    }

    /// <summary>Build from in-memory JSON documents (tests, and the sample built on
    /// screen before the real files arrive).</summary>
    public static PayrollRulebook FromJson(params string[] files)
    {
        var book = new PayrollRulebook();
        for (int i = 0; i < files.Length; i++) book.AddJson(files[i], $"file {i + 1}");
        return book;
    }

    void AddJson(string json, string name)
    {
        JsonDocument doc;
        // Comments and trailing commas are allowed in rule files. Only JsonException is caught, so
        // a file that cannot be read from disk throws out of LoadFolder.
        try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
        catch (JsonException e) { _loadWarnings.Add($"{name}: not valid JSON ({e.Message})"); return; }
        // Parsed documents are kept alive because the stored rule elements point into them.
        _docs.Add(doc);
        var root = doc.RootElement;
        // A missing or non-string schema is accepted without a warning; only a different string is
        // reported.
        if (root.TryGetProperty("schema", out var s) && s.ValueKind == JsonValueKind.String && s.GetString() != Schema)
            _loadWarnings.Add($"{name}: schema '{s.GetString()}' is not '{Schema}'");
        if (!root.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array)
        { _loadWarnings.Add($"{name}: no 'rules' array"); return; }
        foreach (var rule in rules.EnumerateArray())
        {
            // Rules without a string id are skipped silently.
            if (!rule.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String) continue;
            var id = idEl.GetString()!;
            // The first definition in file-name order wins, and the comparison ignores case, so
            // "Payroll.UIF.Rate" duplicates "payroll.uif.rate".
            if (_rules.ContainsKey(id))
                _loadWarnings.Add($"{name}: rule '{id}' appears more than once; the first one is used");
            else
                _rules[id] = rule;
        }
    }

    // ----- Building a tax year --------------------------------------------------

    /// <summary>Everything the engine needs for tax year <paramref name="taxYear"/>,
    /// resolved from the rulebook. If a needed rule is missing or cannot be read,
    /// the error is reported and no year is returned - the caller decides.</summary>
    public BuildResult BuildTaxYear(int taxYear)
    {
        var errors = new List<string>();
        // Load warnings are copied into every year's warnings, so a bad file is reported on every
        // build.
        var warnings = new List<string>(_loadWarnings);

        // Optional or needed, resolved the same way - the difference is what a
        // MISSING rule does: a year without a rule for something needed is
        // unavailable, full stop.
        JsonElement? Pick(string id, bool required)
        {
            if (!_rules.TryGetValue(id, out var rule))
            {
                (required ? errors : warnings).Add(required
                    ? $"Rule '{id}' is missing from the rulebook."
                    : $"Rule '{id}' is missing; the built-in default is used.");
                return null;
            }
            var v = PickVersion(id, rule, taxYear, warnings);
            if (v is null)
                (required ? errors : warnings).Add(required
                    ? $"Rule '{id}' has no version for tax year {TaxYearLabel(taxYear)}."
                    : $"Rule '{id}' has no version for tax year {TaxYearLabel(taxYear)}; the built-in default is used.");
            return v;
        }

        var brackets = Pick(IdBrackets, required: true);
        var rebates = Pick(IdRebates, required: true);
        var medical = Pick(IdMedical, required: true);
        var uifRate = Pick(IdUifRate, required: true);
        var uifCeiling = Pick(IdUifCeiling, required: true);
        var sdlRate = Pick(IdSdlRate, required: true);
        var retirement = Pick(IdRetirement, required: false);
        var travel = Pick(IdTravel, required: false);
        var directors = Pick(IdDirectors, required: false);

        // Rules that are missing or unresolved leave the defaults of PayrollTaxYear in place; for
        // required rules an error has already been raised, so the year is not returned.
        var year = new PayrollTaxYear { TaxYear = taxYear };
        try
        {
            if (brackets is not null)
                year = year with { Brackets = ReadBrackets(Value(brackets.Value)) };

            if (rebates is not null)
            {
                var v = Value(rebates.Value);
                year = year with
                {
                    PrimaryRebate = Num(v, "primary"),
                    SecondaryRebate = Num(v, "secondary"),
                    TertiaryRebate = Num(v, "tertiary"),
                };
            }

            if (medical is not null)
            {
                // "monthly": false means the amounts are annual; they are converted
                // to a month, which is the unit FloPay works in.
                const decimal TwelveMonths = 12m;
                var v = Value(medical.Value);
                // Only an explicit false marks the amounts as annual; a missing flag, or any other
                // value, means monthly.
                bool monthly = !v.TryGetProperty("monthly", out var m) || m.ValueKind != JsonValueKind.False;
                decimal main = Num(v, "main_member");
                // A missing first_dependant defaults to main_member, so it raises no warning.
                decimal first = OptNum(v, "first_dependant") ?? main;
                decimal each = Num(v, "each_additional");
                // Annual amounts are divided by 12, so 4368 a year becomes 364 a month. The
                // comparison below runs after the conversion, so both sides are in the same unit.
                if (!monthly) { main /= TwelveMonths; first /= TwelveMonths; each /= TwelveMonths; }
                if (first != main)
                    warnings.Add($"Medical credit for the first dependant ({first:N2}) differs from the main member ({main:N2}); the engine credits both at the main-member rate.");
                // The first-dependant figure only feeds the warning above; the year stores just
                // the main-member and additional-dependant credits.
                year = year with { MedicalCreditMain = main, MedicalCreditDependant = each };
            }

            if (uifRate is not null)
            {
                var v = Value(uifRate.Value);
                // A rule file may give one number or a {employee, employer} pair;
                // the engine has one rate and both must agree - if not, it takes
                // the employee rate and SAYS so.
                decimal employee = v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : Num(v, "employee");
                // A bare number means the employee and employer rates are the same; a missing
                // employer rate also defaults to the employee rate.
                decimal employer = v.ValueKind == JsonValueKind.Number ? employee : (OptNum(v, "employer") ?? employee);
                if (employer != employee)
                    warnings.Add($"UIF employer rate ({employer}) differs from the employee rate ({employee}); the engine uses one rate for both.");
                year = year with { UifRate = employee };
            }

            if (uifCeiling is not null)
                year = year with { UifMonthlyCeiling = ReadMonthlyCeiling(uifCeiling.Value, warnings) };

            if (sdlRate is not null)
            {
                var v = Value(sdlRate.Value);
                // SdlRate may be a bare number. OptNum returns null for a non-object, so a bare
                // rate always leads to the default-threshold warning.
                year = year with { SdlRate = v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : Num(v, "rate") };
                var threshold = OptNum(v, "exempt_if_annual_payroll_below");
                if (threshold is not null) year = year with { SdlExemptBelowAnnualPayroll = threshold.Value };
                else warnings.Add($"Rule '{IdSdlRate}' has no exempt_if_annual_payroll_below; the built-in R{year.SdlExemptBelowAnnualPayroll:N0} is used.");
            }

            if (directors is not null)
                year = year with { DirectorRules = ReadDirectorRules(Value(directors.Value), warnings, UncertainFields(directors.Value)) };

            if (retirement is not null)
            {
                var v = Value(retirement.Value);
                year = year with
                {
                    RetirementDeductionPercent = Num(v, "percent"),
                    RetirementDeductionAnnualCap = Num(v, "annual_cap"),
                };
            }
            if (travel is not null)
            {
                var v = Value(travel.Value);
                year = year with
                {
                    TravelInclusionStandard = Num(v, "standard"),
                    TravelInclusionReduced = Num(v, "reduced"),
                };
            }
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or KeyNotFoundException)
        {
            errors.Add($"Rulebook value could not be read: {e.Message}");
        }

        // Brackets that are present but produce an empty table make the year unavailable. When
        // brackets is null, the missing-rule error has already been raised.
        if (year.Brackets.Count == 0 && brackets is not null)
            errors.Add($"Rule '{IdBrackets}' has an empty table for {TaxYearLabel(taxYear)}.");

        year = year with { Warnings = warnings };
        // The year goes back only when there are no errors; the warnings are returned either way.
        return new BuildResult(errors.Count == 0 ? year : null, errors, warnings);
    }

    static IReadOnlyDictionary<DirectorKind, DirectorTreatment> ReadDirectorRules(
        JsonElement v, List<string> warnings, IReadOnlyCollection<string> uncertainFields)
    {
        var result = new Dictionary<DirectorKind, DirectorTreatment>
        {
            [DirectorKind.None] = DirectorTreatment.Default(DirectorKind.None),
        };
        foreach (var (kind, keys) in DirectorKeyAliases)
        {
            // The first alias present as an object is used; later aliases for the same kind are
            // ignored.
            var key = v.ValueKind == JsonValueKind.Object
                ? keys.FirstOrDefault(k => v.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Object)
                : null;
            if (key is null)
            {
                // DirectorKind.None keeps its default silently; every other kind without an entry
                // keeps no treatment entry and gets a warning.
                if (kind != DirectorKind.None) warnings.Add($"Rule '{IdDirectors}' has no entry for {FloPayDefaults.Label(kind).ToLowerInvariant()}; such a person is calculated like an employee until the rulebook covers it.");
                continue;
            }
            v.TryGetProperty(key, out var entry);
            var dflt = DirectorTreatment.Default(kind);
            static bool Flag(JsonElement parent, string name, bool d, List<string> w, string key)
            {
                if (!parent.TryGetProperty(name, out var e)) return d;
                if (e.ValueKind is JsonValueKind.True or JsonValueKind.False) return e.ValueKind == JsonValueKind.True;
                w.Add($"Rule '{IdDirectors}': {key}.{name} is '{(e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString())}' in the rulebook, not yes/no; '{YesNo(d)}' is used.");
                return d;
            }
            static string YesNo(bool b) => b ? "yes" : "no";
            // The code may be a string or a number. NumberStyles.None rejects signs and spaces,
            // and an unreadable code leaves Irp5Code null without a warning.
            int? irp5 = entry.TryGetProperty("irp5_code", out var c)
                        && int.TryParse(c.ValueKind == JsonValueKind.String ? c.GetString() : c.ToString(),
                                NumberStyles.None, CultureInfo.InvariantCulture, out var code)
                ? code : (int?)null;
            result[kind] = new DirectorTreatment(
                Flag(entry, "paye", dflt.Paye, warnings, key),
                Flag(entry, "uif", dflt.Uif, warnings, key),
                Flag(entry, "sdl", dflt.Sdl, warnings, key))
            { Irp5Code = irp5 };

            // Uncertain fields are matched by an alias prefix such as "executive.", without regard
            // to case, so each is reported only under its own kind.
            foreach (var f in uncertainFields.Where(f => keys.Any(k => f.StartsWith(k + ".", StringComparison.OrdinalIgnoreCase))))
                warnings.Add($"Rule '{IdDirectors}': {f} is marked uncertain by the rulebook (being checked by our accountants).");
        }
        return result;
    }

    static IReadOnlyCollection<string> UncertainFields(JsonElement version)
    {
        var list = new List<string>();
        void Read(JsonElement owner)
        {
            if (owner.ValueKind == JsonValueKind.Object &&
                owner.TryGetProperty("uncertain_fields", out var u) && u.ValueKind == JsonValueKind.Array)
                list.AddRange(u.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));
        }
        Read(version);
        // Uncertain fields are collected both from the version itself and from its value.
        if (version.TryGetProperty("value", out var v)) Read(v);
        return list;
    }

    /// <summary>SARS IRP5/IT3(a) code -> meaning, for one tax year (the decode
    /// sheet). Empty if the rule is missing - the exporter falls back to the
    /// built-in code list and says so.</summary>
    public IReadOnlyDictionary<int, string> Irp5Codes(int taxYear, List<string>? warnings = null)
    {
        var result = new Dictionary<int, string>();
        if (!_rules.TryGetValue(IdIrp5Codes, out var rule))
        { warnings?.Add("Rule 'payroll.returns.irp5_codes' is missing; built-in code names are used."); return result; }
        // When no warnings list is passed, version warnings go into a throwaway list.
        var v = PickVersion(IdIrp5Codes, rule, taxYear, warnings ?? new());
        if (v is null || !v.Value.TryGetProperty("value", out var map) || map.ValueKind != JsonValueKind.Object) return result;
        foreach (var section in map.EnumerateObject())
        {
            if (section.Value.ValueKind != JsonValueKind.Object) continue;
            foreach (var code in section.Value.EnumerateObject())
            {
                // Section names are ignored and the codes are merged into one map; a code that
                // appears twice takes the last meaning.
                if (int.TryParse(code.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                    && code.Value.ValueKind == JsonValueKind.String)
                    result[n] = code.Value.GetString()!;
            }
        }
        return result;
    }

    // ----- The help text --------------------------------------------------------

    /// <summary>What the rulebook says about <paramref name="ruleId"/> for the
    /// year and the level the person works at. StandardLabel is the label of the
    /// help's "standard" entry, if it has one.</summary>
    public RuleHelp GetHelp(string ruleId, int taxYear, PayrollHelpLevel level)
    {
        if (!_rules.TryGetValue(ruleId, out var rule) ||
            !rule.TryGetProperty("help", out var help) || !help.TryGetProperty(LevelKey(level), out var h))
            return new RuleHelp(ruleId, level, null, Array.Empty<string>(), Array.Empty<string>());
        // Version warnings are thrown away here, since help text is not a place for them.
        var version = PickVersion(ruleId, rule, taxYear, new());
        JsonElement? value = version is { } ver && ver.TryGetProperty("value", out var versionValue) ? versionValue : null;
        var text = h.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? Fill(t.GetString()!, value, taxYear) : null;
        return new RuleHelp(ruleId, level, text,
            Strings(h, "checks", value, taxYear),
            Strings(h, "refs", null, taxYear))
        {
            StandardLabel = h.TryGetProperty("standard", out var s) && s.ValueKind == JsonValueKind.Object && s.TryGetProperty("label", out var lb) && lb.ValueKind == JsonValueKind.String ? lb.GetString() : null,
        };
    }

    static string LevelKey(PayrollHelpLevel l) => l switch
    {
        PayrollHelpLevel.Accountant => "accountant",
        PayrollHelpLevel.Expert => "expert",
        _ => "layman",
    };

    static IReadOnlyList<string> Strings(JsonElement h, string name, JsonElement? value, int taxYear)
    {
        if (!h.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        var list = new List<string>();
        foreach (var item in a.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String) list.Add(Fill(item.GetString()!, value, taxYear));
            else if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                list.Add(Fill(m.GetString()!, value, taxYear));
        return list;
    }

    /// <summary>`{{tax_year}}` is the tax year ("2025/26") and `{{value}}` is the
    /// year's value for the rule (`{{value.rate}}` a part of it) - so the wording
    /// and the numbers come from the same place, and a new tax year needs no
    /// new text.</summary>
    public static string Fill(string text, JsonElement? value, int? taxYear = null)
    {
        if (taxYear is int y) text = text.Replace("{{tax_year}}", TaxYearLabel(y));
        return Regex.Replace(text, @"\{\{\s*value(?:\.([a-z0-9_]+))?\s*\}\}", m =>
        {
            // A placeholder that cannot be filled stays as written, so a gap in the text is
            // visible.
            if (value is not { } v) return m.Value;
            JsonElement e = v;
            // {{value.x}} resolves only one level deep into an object value.
            if (m.Groups[1].Success && (v.ValueKind != JsonValueKind.Object || !v.TryGetProperty(m.Groups[1].Value, out e)))
                return m.Value;
            return e.ValueKind switch
            {
                JsonValueKind.Number => FormatNumber(e.GetDecimal()),
                JsonValueKind.String => e.GetString()!,
                JsonValueKind.True => "yes",
                JsonValueKind.False => "no",
                _ => m.Value,
            };
        });
    }

    static string FormatNumber(decimal n)
        => n > 0 && n < 1 ? (n * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%"
                          : n.ToString("#,##0.##", CultureInfo.InvariantCulture).Replace(",", " ");

    // ----- versions and dates ---------------------------------------------------

    /// <summary>The version of the rule in force for the tax year: the one whose
    /// tax_year is THAT year. A version tagged for another year does not count -
    /// the date-range fallback (no tax_year at all, dates covering 1 March of the
    /// tax year) is for rule files written with dates and no year tag.
    ///
    /// Where the fallback is used, a rule with no <c>applies_by</c> (or
    /// <c>"applies_by": "tax_year"</c>) says so in a warning; any other
    /// <c>applies_by</c> warns instead about each version that starts later
    /// within the tax year, since the value on 1 March is used for the whole
    /// year.</summary>
    static JsonElement? PickVersion(string id, JsonElement rule, int taxYear, List<string> warnings)
    {
        if (!(rule.TryGetProperty("versions", out var versions) && versions.ValueKind == JsonValueKind.Array))
            return null;
        JsonElement? versionForTaxYear = null;
        JsonElement? versionCoveringTaxYear = null;
        // Tax year 2026 starts on 2025-03-01, and that single date decides which undated version
        // covers the whole year.
        var dateInTaxYear = new DateOnly(taxYear - 1, 3, 1); // first day of the tax year - for the date-only versions
        foreach (var v in versions.EnumerateArray())
        {
            int? vTaxYear = v.TryGetProperty("tax_year", out var t) ? ParseTaxYear(t) : null;
            // A version whose tax_year cannot be parsed gives null here, so it is treated as
            // undated and can only match by its dates.
            if (vTaxYear == taxYear)
            {
                // Only the first version tagged for the year is kept; later ones add a warning and
                // are otherwise ignored.
                if (versionForTaxYear is not null) warnings.Add($"Rule '{id}' has more than one version for {TaxYearLabel(taxYear)}; the first is used.");
                else
                {
                    versionForTaxYear = v;
                    // The tagged version is still used when its from date falls in another tax
                    // year; the mismatch only adds a warning.
                    if (v.TryGetProperty("from", out var vFrom) && TryDate(vFrom, out var vFromD) && ImpliedTaxYear(vFromD) != taxYear)
                        warnings.Add($"Rule '{id}': version for {TaxYearLabel(taxYear)} starts on {vFromD:yyyy-MM-dd}, which falls in tax year {TaxYearLabel(ImpliedTaxYear(vFromD))}. Check its tax_year.");
                }
            }
            else if (vTaxYear is null && versionCoveringTaxYear is null && CoversDate(v, dateInTaxYear))
                versionCoveringTaxYear = v;
        }
        var chosen = versionForTaxYear ?? versionCoveringTaxYear;
        if (chosen is null) return null;
        // The name reads oddly: this is true only when applies_by is present, is a string and is
        // NOT "tax_year", meaning the rule changes by date rather than by year.
        bool appliesByYear = rule.TryGetProperty("applies_by", out var ab)
            && ab.ValueKind == JsonValueKind.String && !string.Equals(ab.GetString(), "tax_year", StringComparison.OrdinalIgnoreCase);
        // A year-tagged rule that had to fall back to dates gets this warning; a date-applied rule
        // gets the mid-year warnings below instead.
        if (versionForTaxYear is null && !appliesByYear)
            warnings.Add($"Rule '{id}': no version names tax year {TaxYearLabel(taxYear)}; using the version dated to cover {dateInTaxYear:yyyy-MM-dd}.");
        if (versionForTaxYear is null && appliesByYear)
        {
            // The value on the first day of the tax year is used for the whole
            // year, so any version that starts later within the year is worth
            // saying out loud.
            var yearEnd = new DateOnly(taxYear, 2, DateTime.DaysInMonth(taxYear, 2));
            foreach (var v in versions.EnumerateArray())
                if (v.TryGetProperty("from", out var from) && TryDate(from, out var d) && d > dateInTaxYear && d <= yearEnd)
                    warnings.Add($"Rule '{id}' changes during {TaxYearLabel(taxYear)} (new value from {d:yyyy-MM-dd}); the value on {dateInTaxYear:yyyy-MM-dd} is used for the whole year.");
        }

        var version = chosen.Value;
        // A version with uncertain_fields gets per-field warnings from its reader instead, so the
        // blanket UNCERTAIN warning is skipped to avoid saying it twice.
        if (version.TryGetProperty("uncertain", out var u) && u.ValueKind == JsonValueKind.True && UncertainFields(version).Count == 0)
            warnings.Add($"Rule '{id}' ({TaxYearLabel(taxYear)}) is marked UNCERTAIN.{Notes(version)}");
        if (version.TryGetProperty("review_status", out var rs) && rs.ValueKind == JsonValueKind.String)
        {
            var status = rs.GetString();
            // Any status other than "checked" or "verified", compared without regard to case,
            // including an empty string, is reported.
            if (status is not null && !status.Equals("checked", StringComparison.OrdinalIgnoreCase) && !status.Equals("verified", StringComparison.OrdinalIgnoreCase))
                warnings.Add($"Rule '{id}' ({TaxYearLabel(taxYear)}): being checked by our accountants (review status is '{status}').");
        }
        return chosen;
    }

    static string Notes(JsonElement v)
        => v.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(n.GetString()) ? " " + n.GetString() : "";

    /// <summary>Which tax year a rule's <c>tax_year</c> names. Accepts SARS's own
    /// "2025/26" as well as the bare end year 2026; so a rules file can use
    /// either, and a doubtful "2027/26" is not taken as any year.</summary>
    public static int? ParseTaxYear(JsonElement e)
    {
        // A bare number is taken as the end year; a number that does not fit in an int falls
        // through to null.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n)) return n;
        return e.ValueKind == JsonValueKind.String ? ParseTaxYear(e.GetString()!) : null;
    }

    /// <summary>"2025/26", "2025-26", "2025/2026", "2026" -> the END year (2026).
    /// A pair of years that do not follow each other gives null.</summary>
    public static int? ParseTaxYear(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var text = s.Trim();
        // Both '/' and '-' separate the years, so "2025-26" and "2025/2026" parse the same as
        // "2025/26".
        var parts = text.Split('/', '-');
        if (parts.Length == 1)
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var y) ? y : null;
        if (parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var first)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var second))
        {
            // A two-digit second part takes the century of the first: "2025/26" gives 2000 + 26 =
            // 2026, and "2099/00" gives 2000, then 2100 after the wrap below.
            int end = parts[1].Length == 2 ? (first / 100 * 100) + second : second;
            // Only a pair whose end is exactly one year after the start is accepted; "2027/26"
            // gives 2026, which is not 2028, so it yields null.
            if (end < first) end += 100;
            return end == first + 1 ? end : null;
        }
        return null;
    }

    /// <summary>Tax year 2026 -> "2025/26" (the label SARS uses).</summary>
    public static string TaxYearLabel(int taxYear) => $"{taxYear - 1}/{taxYear % 100:00}";

    /// <summary>The tax year a date falls in: from March on, the year that ends the
    /// next February; January and February belong to the year that ends in them.
    /// Only used to spot a version whose dates and its named tax year disagree.</summary>
    static int ImpliedTaxYear(DateOnly d) => d.Month >= 3 ? d.Year + 1 : d.Year;

    static bool CoversDate(JsonElement v, DateOnly d)
    {
        // A version with no from date, or one that cannot be read, never covers a date. A missing
        // or null to date leaves the version open-ended.
        if (!v.TryGetProperty("from", out var from) || !TryDate(from, out var f) || f > d) return false;
        // A to date that is present but unreadable fails the check. Both ends are inclusive.
        return !v.TryGetProperty("to", out var to) || to.ValueKind == JsonValueKind.Null || (TryDate(to, out var td) && td >= d);
    }

    static bool TryDate(JsonElement e, out DateOnly d)
    {
        d = default;
        return e.ValueKind == JsonValueKind.String
               && DateOnly.TryParseExact(e.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
    }

    // ----- small helpers --------------------------------------------------------

    static JsonElement Value(JsonElement version)
        => version.TryGetProperty("value", out var v) ? v : throw new KeyNotFoundException("version has no 'value'");

    static decimal Num(JsonElement obj, string name)
        => OptNum(obj, name) ?? throw new KeyNotFoundException($"'{name}' is missing");

    static decimal? OptNum(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null) return null;
        return e.ValueKind switch
        {
            JsonValueKind.Number => e.GetDecimal(),
            JsonValueKind.String => decimal.Parse(e.GetString()!, NumberStyles.Number, CultureInfo.InvariantCulture),
            _ => throw new FormatException($"'{name}' is not a number"),
        };
    }

    static IReadOnlyList<TaxBracket> ReadBrackets(JsonElement value)
    {
        // A bracket list is an array of {over, up_to, base, rate} - with `null`
        // up_to on the last row. It may be wrapped: {"rows": [...]} or {"table":
        // [...]}.
        var rows = value.ValueKind == JsonValueKind.Object
            ? (value.TryGetProperty("rows", out var r) ? r
               : value.TryGetProperty("table", out var t) ? t
               : throw new KeyNotFoundException("bracket table has no 'rows'"))
            : value;
        // A wrapped "rows" or "table" that is not an array ends up here as well.
        if (rows.ValueKind != JsonValueKind.Array) throw new FormatException("bracket table is not a list");
        var result = new List<TaxBracket>();
        foreach (var row in rows.EnumerateArray())
        {
            decimal from = OptNum(row, "over") ?? 0m;
            // An open last row reaches decimal.MaxValue / 2, which leaves headroom so that later
            // sums on the bound cannot overflow.
            decimal to = OptNum(row, "up_to") ?? decimal.MaxValue / 2;
            decimal factBase = OptNum(row, "base") ?? 0m;
            decimal rate = Num(row, "rate");
            result.Add(new TaxBracket(from, to, factBase, rate));
        }
        // Rows may be given in any order and are sorted by their lower bound before the continuity
        // check.
        result.Sort(static (a, b) => a.IncomeFrom.CompareTo(b.IncomeFrom));
        // Each row must begin exactly where the previous one ends: up_to 237100 is followed by
        // over 237100. Any difference fails the whole table and makes the year unavailable.
        for (int i = 1; i < result.Count; i++)
            if (result[i].IncomeFrom != result[i - 1].IncomeTo)
                throw new FormatException($"bracket table has a gap or overlap at {result[i - 1].IncomeTo}/{result[i].IncomeFrom}");
        return result;
    }

    /// <summary>UIF's contribution ceiling as a monthly figure: an object with
    /// "monthly" or "annual", or a bare number - a bare number over 100,000 is an
    /// annual one and the warning says which was used.</summary>
    static decimal ReadMonthlyCeiling(JsonElement version, List<string> warnings)
    {
        var v = Value(version);
        if (v.ValueKind == JsonValueKind.Object)
        {
            // When both "monthly" and "annual" are present, "monthly" wins.
            if (OptNum(v, "monthly") is decimal m) return m;
            if (OptNum(v, "annual") is decimal a) return a / 12m;
            throw new KeyNotFoundException("UIF ceiling has neither 'monthly' nor 'annual'");
        }
        // GetDecimal throws InvalidOperationException for a bare value that is neither an object
        // nor a number, and BuildTaxYear reports it as an error.
        decimal n = v.GetDecimal();
        // A bare number is taken as monthly up to 100,000 and as annual above it: 212544 becomes
        // 17712.00 a month.
        if (n > 100000m)
        {
            warnings.Add($"UIF ceiling {n:N0} read as an annual figure ({n / 12m:N2} a month).");
            return n / 12m;
        }
        return n;
    }

    // ----- the value types ------------------------------------------------------

    public static readonly IReadOnlyDictionary<DirectorKind, string[]> DirectorKeyAliases = new Dictionary<DirectorKind, string[]>
    {
        [DirectorKind.None] = new[] { "employee" },
        [DirectorKind.Executive] = new[] { "executive", "executive_director" },
        [DirectorKind.NonExecutiveResident] = new[] { "non_executive_resident", "non_executive_director_resident", "non_executive_director" },
        [DirectorKind.NonExecutiveNonResident] = new[] { "non_executive_non_resident", "non_executive_director_non_resident" },
    };

    public sealed record BuildResult(PayrollTaxYear? Year, IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings)
    {
        /// <summary>
        /// Ok also needs a year; that already follows from the construction in BuildTaxYear.
        /// </summary>
        public bool Ok => Year is not null && Errors.Count == 0;
    }

    public sealed record RuleHelp(
        string RuleId,
        PayrollHelpLevel Level,
        string? Text,
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Refs)
    {
        public bool Missing => string.IsNullOrWhiteSpace(Text);
        public string? StandardLabel { get; init; }
    }
}

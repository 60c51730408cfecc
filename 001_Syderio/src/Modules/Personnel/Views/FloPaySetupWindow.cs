/*
 * Builds a per-company payroll setup window in code and keeps the loaded context's Setup in step
 * with every edit. On load it fetches the payroll context, the possible approvers and the saved
 * approver. Build then lays out an approver card, one card per company with PAYE, UIF and SDL rows
 * plus employer details, and a read-only line per employee. Each input handler writes its change
 * into the shared context's Setup and calls Changed, which marks the window dirty and redraws the
 * yellow list of things still to confirm. Nothing is stored until Save is pressed, and closing
 * with unsaved edits asks first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.Personnel.Services;
using Syderio.Modules.Personnel.Services.Payroll;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Views;

/// <summary>
/// FloPay setup. Every fact an accountant can confirm is a question here,
/// starting on the standard setting. Saved per company.
/// </summary>
public sealed class FloPaySetupWindow : Window
{
    /// <summary>
    /// Fixed order of the choices in every tax row's status combo. Refresh in TaxRow looks up the
    /// effective status among these items, so a status missing from this list could not be shown.
    /// </summary>
    private static readonly RegistrationStatus[] Statuses =
    [
        RegistrationStatus.Registered,
        RegistrationStatus.NotRegistered,
        RegistrationStatus.NotSure,
    ];

    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Null until LoadAsync sets it. Build and the row builders dereference it with !, so they must
    /// only run after a load. Its Setup property is replaced on every edit, and that Setup is what
    /// SaveAsync stores.
    /// </summary>
    private FloPayContext? _ctx;
    private readonly StackPanel _body = new() { Margin = new Thickness(20, 12, 20, 12) };
    /// <summary>
    /// Tells the user where the setup will be kept; Build fills it in from the context's storage
    /// location.
    /// </summary>
    private readonly TextBlock _storage = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(20, 0, 20, 6) };
    /// <summary>
    /// Holds the yellow to-confirm summary. It sits above _body in the scroll stack and is rebuilt
    /// by RefreshUnknowns.
    /// </summary>
    private readonly StackPanel _unknowns = new() { Margin = new Thickness(20, 0, 20, 8) };
    private readonly TextBlock _status = new() { Foreground = Brush("#9CA3AF"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Set by Changed and cleared only by a completed SaveAsync. The Closing handler checks it
    /// before unsaved answers can be lost.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Empty until loaded; an empty list makes ApproverCard show a notice instead of a picker.
    /// </summary>
    private List<ApproverCandidate> _candidates = new();
    /// <summary>
    /// The approver already stored, if any. It is updated after a successful Save approver so the
    /// card's later checks see the new value.
    /// </summary>
    private Guid? _savedApprover;

    public FloPaySetupWindow(SupabaseClient supabase)
    {
        _supabase = supabase;

        Title = "FloPay Setup";
        Width = 860;
        Height = 760;
        MinWidth = 700;
        MinHeight = 500;
        Background = Brush("#1E1E2E");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel();

        var header = new StackPanel { Background = Brush("#2A2A3E") };
        header.Children.Add(new TextBlock
        {
            Text = "⚙  FloPay Setup",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(20, 14, 20, 2),
        });
        header.Children.Add(new TextBlock
        {
            Text = "Answer these once per company. Each field starts on the standard setting; "
                + "anything left \"Not sure\" or unconfirmed shows in yellow on the pay run and "
                + "the EMP201 summary.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#9CA3AF"),
            FontSize = 12,
            Margin = new Thickness(20, 0, 20, 10),
        });
        header.Children.Add(_storage);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // LastChildFill is off so the status text keeps its own width. Close is added first with
        // Dock.Right so it sits at the far right, Save docks just left of it, and the status text
        // takes the left side.
        var footer = new DockPanel { Background = Brush("#2A2A3E"), LastChildFill = false };
        var save = MakeButton("Save", "#7C3AED");
        save.Click += async (_, _) => await SaveAsync();
        var close = MakeButton("Close", "#4A4A5E");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(save);
        _status.Margin = new Thickness(20, 0, 0, 0);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var stack = new StackPanel();
        stack.Children.Add(_unknowns);
        stack.Children.Add(_body);
        scroller.Content = stack;
        root.Children.Add(scroller);

        Content = root;

        // Loading waits until the window is shown so the status text can display progress.
        // LoadAsync catches its own exceptions, so this async handler does not let a load failure
        // escape.
        Loaded += async (_, _) => await LoadAsync();
        Closing += (_, e) =>
        {
            // Only prompts when there are unsaved edits, and any answer other than Yes cancels the
            // close. Example: edit a reference, press Close, choose No, and the window stays open
            // with the edit intact.
            if (_dirty && MessageBox.Show(this, "Close without saving your FloPay setup changes?",
                    "FloPay Setup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
    }

    // ---- load / build -------------------------------------------------------

    private async Task LoadAsync()
    {
        // Loads the context, then the approver candidates, then the saved approver, and builds the
        // UI only once all three succeed. If any step throws, its message replaces the status text
        // and Build is skipped, so the body stays empty even though _ctx may already be set.
        _status.Text = "Loading…";
        try
        {
            _ctx = await FloPayContext.LoadAsync(_supabase);
            var submissions = new StaffDetailSubmissionService(_supabase);
            _candidates = await submissions.ListApproverCandidatesAsync();
            _savedApprover = await submissions.GetSavedApproverAsync();
            Build();
            _status.Text = "";
        }
        catch (Exception ex)
        {
            _status.Text = "Could not load: " + ex.Message;
        }
    }

    private void Build()
    {
        // Assumes LoadAsync has set _ctx. _body is cleared before cards are added, so each call
        // leaves exactly one set of cards.
        var ctx = _ctx!;
        _storage.Text = ctx.StoredIn == FloPaySetupStore.Location.Cloud
            ? "Saved in the company's cloud (owner and finance only)."
            : "⚠ Saved on THIS COMPUTER only (encrypted for your Windows login) until the cloud "
              + "table for FloPay setup is added. Other computers will not see these answers yet.";
        // Local storage is shown in amber so it stands out from the grey cloud message.
        _storage.Foreground = Brush(ctx.StoredIn == FloPaySetupStore.Location.Cloud ? "#9CA3AF" : "#FBBF24");

        _body.Children.Clear();
        _body.Children.Add(ApproverCard());
        _body.Children.Add(SectionTitle("Companies · tax year " + PayrollRulebook.TaxYearLabel(ctx.TaxYear)));
        foreach (var company in ctx.Companies)
            _body.Children.Add(CompanyCard(company));

        _body.Children.Add(SectionTitle("Employees"));
        _body.Children.Add(new TextBlock
        {
            Text = "Director type, the travel-allowance logbook question and the workbook import "
                + "question are set per person in the pay package editor (Sensitive → Pay package → Edit).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#9CA3AF"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6),
        });
        // Only people with a pay package get a row, ordered by company and then by name. A null
        // company sorts before named ones under the default string comparer and is shown as no
        // company.
        foreach (var person in ctx.People.Where(p => p.Package is not null)
                     .OrderBy(p => p.Company).ThenBy(p => p.Name))
        {
            _body.Children.Add(EmployeeRow(person));
        }

        // Draws the to-confirm summary for the freshly loaded setup; after this only Changed
        // redraws it.
        RefreshUnknowns();
    }

    /// <summary>Who approves staff detail changes made in My Profile.</summary>
    private UIElement ApproverCard()
    {
        // Builds the picker for who approves My Profile detail changes. With no candidates it
        // stops at a notice. Otherwise its own button stores the approver straight away, separate
        // from the window's Save, and never touches _dirty.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(SectionTitle("Approver for staff detail changes"));
        panel.Children.Add(new TextBlock
        {
            Text = "When someone changes their bank details, ID, tax number or address in My Profile, "
                + "this person gets an email (numbers masked) and approves it in Sensitive > Missing details. "
                + "Only people with sensitive-HR rights can be chosen.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#9CA3AF"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6),
        });

        if (_candidates.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "⚠ The approver can be chosen once the round 8b database change is approved. "
                    + "Until then the owner gets the emails.",
                Foreground = Brush("#FBBF24"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
            return panel;
        }

        // The decision supplies the preselected approver and an optional warning. The combo lists
        // only candidates that pass the filter below, so a chosen approver outside that list
        // leaves nothing preselected.
        var decision = DetailChanges.ChooseApprover(_candidates, _savedApprover);
        // Eligible means active and either holding sensitive-HR rights or being the owner.
        // Example: an active owner without HR rights is listed as Name (owner), while an inactive
        // HR user is left out.
        var eligible = _candidates.Where(c => c.Active && (c.HasSensitiveHr || c.IsOwner)).ToList();

        var combo = new ComboBox { Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var candidate in eligible)
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = candidate.Name + (candidate.IsOwner ? " (owner)" : ""),
                Tag = candidate.StaffId,
            });
        }
        // Matches on the StaffId stored in each item's Tag. When decision.Approver is null, no
        // Guid equals the null id, so no item is selected.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is Guid id && id == decision.Approver?.StaffId);

        var warning = new TextBlock
        {
            Foreground = Brush("#FBBF24"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Text = decision.Warning is null ? "" : "⚠ " + decision.Warning,
            Visibility = decision.Warning is null ? Visibility.Collapsed : Visibility.Visible,
        };
        var note = new TextBlock
        {
            Foreground = Brush("#10B981"),
            FontSize = 12,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var save = MakeButton("Save approver", "#7C3AED");
        save.Margin = new Thickness(10, 0, 0, 0);
        save.Padding = new Thickness(12, 4, 12, 4);
        save.Click += async (_, _) =>
        {
            // Does nothing when no item is selected, so an empty pick can never be saved.
            if (combo.SelectedItem is not ComboBoxItem { Tag: Guid id })
                return;
            // The returned string is treated as an error message. A null result shows Saved in
            // green; any other text is shown in amber in its place.
            var error = await new StaffDetailSubmissionService(_supabase).SaveApproverAsync(id);
            note.Foreground = Brush(error is null ? "#10B981" : "#FBBF24");
            note.Text = error ?? "Saved.";
            if (error is null)
            {
                // Remembers the new approver and hides the warning, because that warning was
                // computed before this save.
                _savedApprover = id;
                warning.Visibility = Visibility.Collapsed;
            }
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(combo);
        row.Children.Add(save);
        row.Children.Add(note);
        panel.Children.Add(row);
        panel.Children.Add(warning);

        // When nothing is saved yet but a default approver was chosen, this line tells the user
        // that the preselection is only a suggestion until stored.
        if (_savedApprover is null && decision.Approver is not null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Not saved yet: " + decision.Approver.Name
                    + " is used as the standard choice. Press Save approver to keep it.",
                Foreground = Brush("#9CA3AF"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        return panel;
    }

    /// <summary>
    /// Builds one company's card: PAYE and UIF status rows, the UIF reference row, an SDL
    /// payroll-level hint, the SDL status row and the employer details expander. Each TaxRow gets a
    /// getter and a with-based setter, so one generic row can edit whichever registration setting
    /// of the company record it is given.
    /// </summary>
    private UIElement CompanyCard(string code)
    {
        var ctx = _ctx!;
        var box = new Border
        {
            Background = Brush("#2A2A3E"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 12),
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = code,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
        });

        panel.Children.Add(TaxRow(code, "PAYE", "payroll.paye.thresholds",
            c => c.Paye, (c, s) => c with { Paye = s },
            () => FloPayDefaults.StandardPaye,
            "Every employer must register for PAYE once anyone it pays earns above the tax "
            + "threshold. The standard setting is Registered."));
        panel.Children.Add(TaxRow(code, "UIF", "payroll.uif.rate",
            c => c.Uif, (c, s) => c with { Uif = s },
            () => FloPayDefaults.StandardUif,
            "Employers must register for UIF and pay 1% (plus 1% from the employee) on pay up "
            + "to the monthly ceiling, for staff working more than 24 hours a month. The standard setting is Registered."));
        panel.Children.Add(UifDolReferenceRow(code));

        // The level is read once here for the hint text. The SDL row's standard calls LevelFor
        // again on each use, so its standard follows the value current when Refresh or the
        // standard button runs.
        var level = ctx.LevelFor(code);
        panel.Children.Add(new TextBlock
        {
            Text = $"SDL payroll level: {FloPayDefaults.SdlSuggestionText(level, ctx.SdlThreshold)} "
                 + $"Suggested: {FloPayDefaults.Label(FloPayDefaults.SuggestSdl(level, ctx.SdlThreshold))}.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#93C5FD"),
            FontSize = 12,
            Margin = new Thickness(0, 12, 0, 0),
        });
        panel.Children.Add(TaxRow(code, "SDL", "payroll.sdl.rate",
            c => c.Sdl, (c, s) => c with { Sdl = s },
            () => FloPayDefaults.SuggestSdl(ctx.LevelFor(code), ctx.SdlThreshold),
            $"The Skills Development Levy is 1% of total pay. An employer whose payroll for the "
            + $"next 12 months is expected to be under R{ctx.SdlThreshold:N0} does not have to pay "
            + "it. The standard setting follows FloPay's suggestion from the payroll above."));
        panel.Children.Add(EmployerDetailsBlock(code));

        box.Child = panel;
        return box;
    }

    /// <summary>The DoL registration reference, checked against its check digit.</summary>
    private UIElement UifDolReferenceRow(string code)
    {
        // Builds an editable reference field with a live validity label and a help panel that
        // carries text at three detail levels. The box text is set in its initializer before
        // TextChanged is attached, so building the row does not mark the window dirty.
        var ctx = _ctx!;
        var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });

        var label = new TextBlock { Text = "UIF (DoL)", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

        var dol = new TextBox
        {
            Text = ctx.Setup.Company(code).Details.UifDolReference ?? "",
            Background = Brush("#3A3A5E"), Foreground = Brushes.White, BorderBrush = Brush("#4B4B6E"),
            Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 10, 0),
        };
        dol.CaretBrush = Brushes.White;
        dol.ToolTip = "UIF reference (Dept of Labour, e.g. 1234567/8)";

        var state = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        void Refresh()
        {
            // Validity is judged on the trimmed text, the same value that is stored. Empty text
            // reports not entered; otherwise the label follows ValidUifReference.
            var text = dol.Text.Trim();
            var ok = PayrollReturns.ValidUifReference(text);
            state.Text = text.Length == 0 ? "⚠ UIF reference (Dept of Labour, e.g. 1234567/8) not entered"
                : ok ? "✓ Valid Department of Labour UIF reference"
                : "⚠ Check this number: it fails the Department of Labour check digit";
            state.Foreground = Brush(ok ? "#10B981" : "#FBBF24");
        }

        dol.TextChanged += (_, _) =>
        {
            // Reads the company afresh from ctx.Setup on every keystroke, so edits made in other
            // rows since the card was built are kept. Blank or whitespace text is stored as null;
            // anything else is stored trimmed.
            var current = ctx.Setup.Company(code);
            ctx.Setup = ctx.Setup.WithCompany(current with
            {
                Details = current.Details with
                {
                    UifDolReference = string.IsNullOrWhiteSpace(dol.Text) ? null : dol.Text.Trim(),
                },
            });
            Refresh();
            Changed();
        };

        Grid.SetColumn(label, 0);
        Grid.SetColumn(dol, 1);
        Grid.SetColumn(state, 2);
        row.Children.Add(label);
        row.Children.Add(dol);
        row.Children.Add(state);
        Refresh();

        var help = new RuleHelpPanel("payroll.uif.dol_reference", "", ctx.Rulebook, ctx.TaxYear, false,
            new Dictionary<PayrollHelpLevel, string>
            {
                [PayrollHelpLevel.Layman] = "The UIF number the Department of Labour gave the company when it registered for UIF. It looks like 1234567/8 and is printed on UIF letters. It is NOT the SARS number that starts with U. FloPay needs it to make the monthly UIF declaration file.",
                [PayrollHelpLevel.Accountant] = "The UI reference number issued by the Unemployment Insurance Fund (Department of Employment and Labour) on registration, 7 digits plus a check digit. It identifies the employer on the monthly declaration (E03 creator field 8020, employee 8110, employer 8115) and is zero-filled to 9 characters in the file. UIF contributions are paid to SARS under the U-number; the declaration goes to the UIF under this number.",
                [PayrollHelpLevel.Expert] = "Unemployment Insurance Act 63 of 2001 s56 (employer must declare employee information monthly); UIF Electronic Declaration Specifications version E03, fields 8020/8110/8115 and Appendix A (check digit: the first 7 digits × 1,2,4,5,7,8,2, each mod 11, summed, mod 10 when over 10, must equal the 8th digit).",
            });

        var panel = new StackPanel();
        panel.Children.Add(row);
        panel.Children.Add(help);
        return panel;
    }

    /// <summary>EMP501 / e@syFile employer facts, per company, grouped behind
    /// one expander.</summary>
    private UIElement EmployerDetailsBlock(string code)
    {
        // Each tuple below pairs a caption with a getter and a with-based setter on
        // EmployerDetails, so one loop builds every row and its handler.
        var ctx = _ctx!;
        var expander = new Expander
        {
            Header = new TextBlock { Text = "Employer details for the EMP501 / e@syFile file", Foreground = Brushes.White, FontSize = 12 },
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = Brushes.White,
        };
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var fields = new (string Label, Func<EmployerDetails, string?> Get,
            Func<EmployerDetails, string?, EmployerDetails> Set)[]
        {
            ("Trading or registered name", d => d.TradingName, (d, v) => d with { TradingName = v }),
            ("Contact first name", d => d.ContactFirstName, (d, v) => d with { ContactFirstName = v }),
            ("Contact surname", d => d.ContactSurname, (d, v) => d with { ContactSurname = v }),
            ("Contact position", d => d.ContactPosition, (d, v) => d with { ContactPosition = v }),
            ("Contact business telephone", d => d.ContactBusinessTel, (d, v) => d with { ContactBusinessTel = v }),
            ("Contact cell", d => d.ContactCell, (d, v) => d with { ContactCell = v }),
            ("Contact e-mail", d => d.ContactEmail, (d, v) => d with { ContactEmail = v }),
            ("SIC7 code (Appendix C)", d => d.Sic7Code, (d, v) => d with { Sic7Code = v }),
            ("Street number", d => d.StreetNumber, (d, v) => d with { StreetNumber = v }),
            ("Street / farm name", d => d.StreetName, (d, v) => d with { StreetName = v }),
            ("Suburb / district", d => d.Suburb, (d, v) => d with { Suburb = v }),
            ("City / town", d => d.City, (d, v) => d with { City = v }),
            ("Province", d => d.Province, (d, v) => d with { Province = v }),
            ("Postal code", d => d.PostalCode, (d, v) => d with { PostalCode = v }),
        };

        var row = 0;
        // row counts the grid rows, so each caption lands in column 0 and its box in column 1 of
        // the same row.
        foreach (var (label, get, set) in fields)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = new TextBlock
            {
                Text = label,
                Foreground = Brush("#9CA3AF"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 8, 3),
            };
            // The initial text comes from the setup before the handler is attached, so filling the
            // box raises no change.
            var input = new TextBox
            {
                Text = get(ctx.Setup.Company(code).Details) ?? "",
                Background = Brush("#3A3A5E"),
                Foreground = Brushes.White,
                BorderBrush = Brush("#4B4B6E"),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 2, 0, 2),
            };
            input.CaretBrush = Brushes.White;
            input.TextChanged += (_, _) =>
            {
                // Reads the current company each time rather than a copy captured at build.
                // Whitespace-only input is stored as null, so emptying a box clears that field.
                var company = ctx.Setup.Company(code);
                ctx.Setup = ctx.Setup.WithCompany(company with
                {
                    Details = set(company.Details, string.IsNullOrWhiteSpace(input.Text) ? null : input.Text.Trim()),
                });
                Changed();
            };
            Grid.SetRow(caption, row);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            grid.Children.Add(caption);
            grid.Children.Add(input);
            row++;
        }

        expander.Content = grid;
        return expander;
    }

    /// <summary>One tax-system row: a status combo, a reference box and a help
    /// panel whose standard button puts the status back on the standard setting.</summary>
    private UIElement TaxRow(string code, string tax, string ruleId,
        Func<CompanyPayrollSetup, RegistrationSetting> get,
        Func<CompanyPayrollSetup, RegistrationSetting, CompanyPayrollSetup> set,
        Func<RegistrationStatus> standard,
        string fallbackHelp)
    {
        // Builds one registration row whose status is read and written only through get and set,
        // so the same code serves PAYE, UIF and SDL. A null stored status means use standard(),
        // which is evaluated on every Refresh rather than once.
        var ctx = _ctx!;
        var current = get(ctx.Setup.Company(code));

        var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });

        var label = new TextBlock { Text = tax, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

        var reference = new TextBox
        {
            Text = current.Reference ?? "",
            Background = Brush("#3A3A5E"), Foreground = Brushes.White, BorderBrush = Brush("#4B4B6E"),
            Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 10, 0),
        };
        reference.CaretBrush = Brushes.White;
        reference.ToolTip = $"{tax} reference number";

        var combo = new ComboBox { Margin = new Thickness(0, 0, 10, 0) };
        foreach (var status in Statuses)
        {
            combo.Items.Add(new ComboBoxItem { Content = FloPayDefaults.Label(status), Tag = status });
        }

        var state = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        void Refresh()
        {
            var s = get(ctx.Setup.Company(code));
            // The effective status is the stored one, or the standard when none is stored. The
            // First lookup below requires it to be one of the Statuses items.
            var eff = s.Status ?? standard();
            combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().First(i => (RegistrationStatus)i.Tag == eff);
            // Worked cases: no stored status and not reviewed shows Standard setting, not
            // confirmed in amber. Registered and reviewed shows Confirmed in green. Not sure shows
            // its warning in amber even when reviewed. A stored status that is not reviewed shows
            // Not confirmed.
            bool warn = eff == RegistrationStatus.NotSure || (!s.Reviewed);
            state.Text = eff == RegistrationStatus.NotSure ? "⚠ Not sure: calculated anyway"
                : s.Reviewed ? "✓ Confirmed" : (s.Status is null ? "⚠ Standard setting, not confirmed" : "⚠ Not confirmed");
            state.Foreground = Brush(warn ? "#FBBF24" : "#10B981");
        }

        // Guards SelectionChanged while Refresh sets the combo in code, so only a user's pick
        // counts as a confirmation and marks the window dirty.
        bool loading = true;
        combo.SelectionChanged += (_, _) =>
        {
            if (loading || combo.SelectedItem is not ComboBoxItem item) return;
            var status = (RegistrationStatus)item.Tag;
            var company = ctx.Setup.Company(code);
            // Picking any status, including the standard one, both stores it and marks it
            // reviewed.
            var updated = get(company) with { Status = status, Reviewed = true };
            ctx.Setup = ctx.Setup.WithCompany(set(company, updated));
            Changed();
            Refresh();
        };
        // Changing the reference leaves Reviewed alone, so typing a number never confirms the
        // status by itself.
        reference.TextChanged += (_, _) =>
        {
            var company = ctx.Setup.Company(code);
            ctx.Setup = ctx.Setup.WithCompany(set(company,
                get(company) with { Reference = string.IsNullOrWhiteSpace(reference.Text) ? null : reference.Text.Trim() }));
            Changed();
        };

        Grid.SetColumn(label, 0);
        Grid.SetColumn(reference, 1);
        Grid.SetColumn(combo, 2);
        Grid.SetColumn(state, 3);
        row.Children.Add(label);
        row.Children.Add(reference);
        row.Children.Add(combo);
        row.Children.Add(state);

        // The first Refresh runs while loading is still true, so preselecting the effective status
        // is not recorded as a user choice.
        Refresh();
        loading = false;

        var help = new RuleHelpPanel(ruleId, fallbackHelp, ctx.Rulebook, ctx.TaxYear, true, null);
        // The help panel's standard button stores standard() as the status and marks it reviewed.
        // loading is raised around Refresh so the combo update does not re-enter the selection
        // handler and write a second time.
        help.StandardRequested += (_, _) =>
        {
            var company = ctx.Setup.Company(code);
            ctx.Setup = ctx.Setup.WithCompany(set(company,
                get(company) with { Status = standard(), Reviewed = true }));
            loading = true;
            Refresh();
            loading = false;
            Changed();
        };

        var stack = new StackPanel();
        stack.Children.Add(row);
        stack.Children.Add(help);
        return stack;
    }

    // ---- employee row --------------------------------------------------------

    private UIElement EmployeeRow(FloPayContext.Person person)
    {
        // Summarises one person as a read-only line. The text is built once during Build and is
        // not redrawn by Changed.
        var ctx = _ctx!;
        var setup = ctx.Setup.Employee(person.Staff.Id);
        // The readiness check returns the items still to confirm; its count drives both the
        // warning suffix and the amber colour.
        var missing = FloPayReadiness.ForEmployee(setup, person.Name, person.HasTravelAllowance);

        var text = new TextBlock();
        // With a travel allowance, the taxed share shows 20% when the business-use flag is set and
        // 80% otherwise. The gross note appears only for workbook imports. Example: an allowance
        // with the flag off and no import gives travel allowance taxed at 80%.
        text.Text = $"{person.Name} · {person.Company ?? "no company"} · {FloPayDefaults.Label(setup.Director)}"
            + (person.HasTravelAllowance
                ? $" · travel allowance taxed at {(setup.TravelBusinessUse80 ? "20%" : "80%")}"
                + (setup.ImportedFromWorkbook ? $", gross {(setup.GrossIncludesTravel ? "includes" : "excludes")} the allowance" : "")
                : " · no travel allowance")
            + (missing.Count > 0 ? $"  ⚠ {missing.Count} to confirm" : "  ✓");
        text.Foreground = Brush(missing.Count > 0 ? "#FBBF24" : "#D1D5DB");
        text.FontSize = 12;
        text.Margin = new Thickness(0, 2, 0, 2);
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    // ---- unknowns + save -----------------------------------------------------

    private void Changed()
    {
        // Called by every edit handler: marks the setup dirty, says so in the footer and rebuilds
        // the to-confirm summary so it reflects the change at once.
        _dirty = true;
        _status.Text = "Unsaved changes.";
        RefreshUnknowns();
    }

    private void RefreshUnknowns()
    {
        // Clears first so that an empty list leaves no summary box behind.
        _unknowns.Children.Clear();
        var unknowns = _ctx!.Unknowns();
        if (unknowns.Count == 0)
            return;
        var box = new Border
        {
            Background = Brush("#3B3415"),
            BorderBrush = Brush("#FBBF24"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 12, 0, 0),
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = $"⚠ {unknowns.Count} thing(s) still to confirm",
            Foreground = Brush("#FBBF24"),
            FontWeight = FontWeights.SemiBold,
        });
        foreach (var u in unknowns)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "• " + u.Message,
                Foreground = Brush("#FDE68A"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        box.Child = panel;
        _unknowns.Children.Add(box);
    }

    private async Task SaveAsync()
    {
        // Nothing can be saved before a context is loaded.
        if (_ctx is null)
            return;
        try
        {
            // A new store is made for each save. Its LastLocation after SaveAsync tells where the
            // setup ended up, which decides the footer message.
            var store = new FloPaySetupStore(_supabase);
            await store.SaveAsync(_ctx.Setup);
            // Cleared only after the save completes. On failure _dirty stays set, so closing still
            // asks.
            _dirty = false;
            _status.Text = store.LastLocation == FloPaySetupStore.Location.Cloud
                ? "Saved to the cloud."
                : "Saved on this computer only (the cloud table is not there yet).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the FloPay setup:\n" + ex.Message,
                "FloPay Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- helpers ---------------------------------------------------------------

    private static TextBlock SectionTitle(string t) => new()
    {
        Text = t,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 8),
    };

    /// <summary>
    /// Shared look for the footer and approver buttons; callers override Margin or Padding where
    /// needed.
    /// </summary>
    private static Button MakeButton(string text, string bg) => new()
    {
        Content = text,
        Padding = new Thickness(18, 7, 18, 7),
        Margin = new Thickness(0, 10, 12, 10),
        Background = Brush(bg),
        Foreground = Brushes.White,
        BorderThickness = new Thickness(0),
        Cursor = System.Windows.Input.Cursors.Hand,
    };

    /// <summary>
    /// Parses a hex colour string into a new brush on every call; the ! assumes the string is a
    /// valid colour.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}

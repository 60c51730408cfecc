/*
 * Builds a self-service form where a staff member sees the payroll details on file and asks for
 * changes. The constructor lays out a label, an input and a status line for each field in Groups,
 * in that order. LoadAsync fills each status line from the stored bank, identity, contact and
 * address records and flags fields that already have a pending request. SendAsync gathers the
 * non-blank inputs, asks for confirmation when a bank field is included, submits them, marks
 * rejected fields, clears the accepted ones and reloads. LoadAsync must run first: SendAsync does
 * nothing until it has set the current staff member.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;
using Syderio.Modules.Personnel.Services.Payroll;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Views;

/// <summary>The staff member's own view of the details payroll pays from: the bank account it
/// pays into, the identity and tax details, the contact details and the address.
/// <para>This panel shows what is on file and lets the staff member ask for a correction; an
/// edit goes to the office as a request and changes nothing until the office approves it.</para></summary>
public sealed class MyDetailsPanel : ScrollViewer
{
    private readonly SensitivePersonnelService _people;
    private readonly Services.StaffDetailSubmissionService _submissions;
    /// <summary>
    /// Set by LoadAsync and reused by SendAsync for the submission and the reload that follows it.
    /// </summary>
    private StaffMember? _me;
    private readonly StackPanel _stack;
    /// <summary>
    /// Holds one editor per field: a ComboBox for BankAccountType and a TextBox for every other
    /// field. SendAsync reads these editors and then clears them.
    /// </summary>
    private readonly Dictionary<ChangeField, Control> _inputs = new();
    /// <summary>
    /// Holds the status line under each input, keyed by the same fields as _inputs. LoadAsync walks
    /// these keys, so only fields added through AddRow get a status line.
    /// </summary>
    private readonly Dictionary<ChangeField, TextBlock> _state = new();
    private readonly TextBlock _result;
    private readonly Button _send;

    public MyDetailsPanel(SupabaseClient supabase)
    {
        _people = new SensitivePersonnelService(supabase);
        _submissions = new Services.StaffDetailSubmissionService(supabase);
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _stack = new StackPanel { Margin = new Thickness(20, 16, 20, 16), MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        Content = _stack;

        _stack.Children.Add(new TextBlock
        {
            Text = "Type only what is missing or has changed, then press Send. The office checks " +
                   "each change before payroll uses it, and nothing changes until it is approved. " +
                   "A bank or email change also sends a confirmation to the email address we " +
                   "already have.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brush("#9CA3AF"), FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // The order of Groups sets the order on screen. Each heading is followed by its fields,
        // and each field adds three elements to the stack.
        foreach (var (heading, fields) in Groups)
        {
            _stack.Children.Add(new TextBlock
            {
                Text = heading, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 2)
            });
            foreach (var f in fields) AddRow(f);
        }

        _send = new Button
        {
            Content = "Send changes for approval", Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush("#7C3AED"), Foreground = Brushes.White, BorderThickness = new Thickness(0),
            FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand
        };
        // SendAsync disables the button while it works, so a second click cannot start another
        // submission before the first one finishes.
        _send.Click += async (_, _) => await SendAsync();
        _stack.Children.Add(_send);

        _result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 10, 0, 0) };
        _stack.Children.Add(_result);
    }

    public async Task LoadAsync(StaffMember me)
    {
        _me = me;
        // The details lookup and the pending list are not wrapped in a try. If either fails, the
        // whole load fails. When the load is called from SendAsync, that failure lands in
        // SendAsync's catch.
        var details = await _people.GetStaffDetailsAsync(me.Id);

        // If the bank, address or staff-row lookup fails, its value stays null. The affected
        // fields then read "Not on file yet." and the rest of the form still loads.
        StaffBankingRow? bank = null;
        try { bank = await _people.GetBankingAsync(me.Id); } catch { }
        StaffAddressRow? address = null;
        try { address = await _people.GetAddressAsync(me.Id); } catch { }
        StaffMember? row = null;
        try { row = await _people.GetStaffByIdAsync(me.Id); } catch { }

        var pending = await _submissions.ListPendingAsync(me.Id);

        foreach (var f in _state.Keys)
        {
            var current = Current(f);
            var onFile = string.IsNullOrWhiteSpace(current) ? "Not on file yet." : "On file: " + Shown(f, current) + ".";
            // The last matching entry in the returned list supplies the date. With no match the
            // line is grey; with a match it turns amber and adds the request date.
            var waiting = pending.LastOrDefault(x => x.Change == f);
            _state[f].Foreground = waiting == null ? Brush("#6B7280") : Brush("#FBBF24");
            _state[f].Text = waiting == null
                ? onFile
                : $"{onFile} Change asked for on {waiting.SubmittedAtUtc.ToLocalTime():d MMM yyyy}, waiting for approval.";
        }

        // This local function reads the lookups captured above. The account type is turned into a
        // code and then into a label, so a stored type that BankAccountTypeCode does not recognise
        // shows as not on file. Phone and email prefer the freshly fetched row and fall back to
        // the StaffMember that was passed in.
        string? Current(ChangeField f) => f switch
        {
            ChangeField.BankName => bank?.BankName,
            ChangeField.BranchCode => bank?.BranchCode,
            ChangeField.AccountNumber => bank?.AccountNumber,
            ChangeField.AccountHolder => bank?.AccountHolder,
            ChangeField.BankAccountType => MissingDetails.BankAccountTypeCode(bank?.AccountType) is { } code
                                           ? MissingDetails.BankAccountTypeLabel(code) : null,
            ChangeField.IdNumber => details.IdNumber,
            ChangeField.PassportNumber => details.PassportNumber,
            ChangeField.PassportCountry => details.PassportCountry,
            ChangeField.TaxNumber => details.TaxNumber,
            ChangeField.DateOfBirth => details.DateOfBirth,
            ChangeField.EmploymentStart => details.EmploymentStartDate,
            ChangeField.Phone => row?.Phone ?? me.Phone,
            ChangeField.Email => row?.Email ?? me.Email,
            ChangeField.StreetAddress => address?.StreetAddress,
            ChangeField.Suburb => address?.Suburb,
            ChangeField.City => address?.City,
            ChangeField.PostalCode => address?.PostalCode,
            _ => null
        };
    }

    /// <summary>What is on file, as shown on screen. Number fields are shown masked, except the
    /// date of birth, which keeps its printed shape.</summary>
    private static string Shown(ChangeField f, string v)
        => DetailChanges.IsNumber(f) && f != ChangeField.DateOfBirth ? DetailChanges.Mask(f, v) : v;

    /// <summary>
    /// Adds a label, an input and a status line, and registers the input and the status line under
    /// the same field. If a field appeared twice in Groups, the later registration would replace
    /// the earlier one, but both sets of controls would stay on screen.
    /// </summary>
    private void AddRow(ChangeField f)
    {
        _stack.Children.Add(new TextBlock
        {
            Text = DetailChanges.Label(f), Foreground = Brush("#9CA3AF"), FontSize = 12,
            Margin = new Thickness(0, 6, 0, 3)
        });
        Control input;
        if (f == ChangeField.BankAccountType)
        {
            var combo = new ComboBox
            {
                Background = Brush("#3A3A5E"), Foreground = Brushes.White, FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6)
            };
            // The blank first item has a null Tag, so leaving it selected reads as an empty string
            // in SendAsync. That field is then left out of the request.
            combo.Items.Add(new ComboBoxItem { Content = "", Tag = null });
            foreach (var (_, label) in MissingDetails.BankAccountTypes)
                combo.Items.Add(new ComboBoxItem { Content = label, Tag = label });
            combo.SelectedIndex = 0;
            input = combo;
        }
        else input = Field();
        input.ToolTip = f switch
        {
            ChangeField.PassportCountry => "The 3-letter code in your passport, for example ZWE",
            ChangeField.BranchCode => "6 digits",
            ChangeField.DateOfBirth or ChangeField.EmploymentStart => "yyyy-MM-dd, for example 2024-03-01",
            _ => null
        };
        _inputs[f] = input;
        _stack.Children.Add(input);
        var line = new TextBlock { Foreground = Brush("#6B7280"), FontSize = 11, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
        _state[f] = line;
        _stack.Children.Add(line);
    }

    private async Task SendAsync()
    {
        // Nothing can be sent until LoadAsync has set the staff member.
        if (_me == null) return;
        var changes = new List<(ChangeField, string)>();
        foreach (var (f, c) in _inputs)
        {
            var text = c switch
            {
                TextBox t => t.Text,
                ComboBox combo => (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
                _ => ""
            };
            // Blank and whitespace-only entries are skipped. Any other text is sent exactly as
            // typed.
            if (!string.IsNullOrWhiteSpace(text)) changes.Add((f, text));
        }
        if (changes.Count == 0)
        {
            _result.Foreground = Brush("#FBBF24"); _result.Text = "Type or choose at least one change first.";
            return;
        }
        // The dialog appears only when at least one bank field is among the changes. Its default
        // answer is No, and any answer other than Yes stops the send before the button is
        // disabled.
        if (changes.Any(r => DetailChanges.IsBank(r.Item1)) && MessageBox.Show(Window.GetWindow(this),
            "You are asking to change your bank details. The office will phone you to confirm before your salary goes to a new account.\n\nSend?",
            "Bank details", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        _send.IsEnabled = false;
        try
        {
            var result = await _submissions.SubmitAsync(_me, changes);
            // Problems maps each rejected field to a message, and that message replaces the
            // field's status line.
            foreach (var (f, msg) in result.Problems)
            {
                _state[f].Text = msg;
                _state[f].Foreground = Brush("#FBBF24");
            }
            foreach (var (f, c) in _inputs)
            {
                // A field with a problem keeps its typed value so it can be corrected. Every other
                // input is cleared or reset to the blank choice.
                if (result.Problems.ContainsKey(f)) continue;
                if (c is TextBox t) t.Text = "";
                else if (c is ComboBox combo) combo.SelectedIndex = 0;
            }
            _result.Foreground = result.Problems.Count == 0 ? Brush("#10B981") : Brush("#FBBF24");
            // For example, with Sent 2 and one problem, the text reads "2 change(s) sent for
            // approval." followed by the email note and then "1 could not be sent; see the yellow
            // notes."
            _result.Text = (result.Sent > 0 ? $"{result.Sent} change(s) sent for approval. {result.EmailNote}" : "Nothing was sent.")
                           + (result.Problems.Count > 0 ? $" {result.Problems.Count} could not be sent; see the yellow notes." : "");
            // The reload rewrites every status line, including the problem messages. The loop
            // below writes those messages again so they stay visible.
            await LoadAsync(_me);
            foreach (var (f, msg) in result.Problems)
            {
                _state[f].Text = msg;
                _state[f].Foreground = Brush("#FBBF24");
            }
        }
        catch
        {
            // This covers failures in both the submit and the reload. If the reload fails, the
            // inputs may already have been cleared.
            _result.Foreground = Brush("#FBBF24");
            _result.Text = "Something went wrong while sending or reloading your details. Check the notes above before trying again.";
        }
        finally { _send.IsEnabled = true; }
    }

    /// <summary>
    /// Creates the shared dark-styled TextBox used for every field except the account type.
    /// </summary>
    private static TextBox Field() => new()
    {
        Background = Brush("#3A3A5E"), Foreground = Brushes.White, CaretBrush = Brushes.White,
        BorderBrush = Brush("#4B4B6E"), BorderThickness = new Thickness(1),
        Padding = new Thickness(8, 6, 8, 6), FontSize = 13
    };

    /// <summary>
    /// Parses a hex colour string such as "#7C3AED" into a new brush on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);

    /// <summary>The groups of details the form shows, in order.</summary>
    private static readonly (string, ChangeField[])[] Groups =
    [
        ("Bank account for your salary",
         [ChangeField.BankName, ChangeField.BranchCode, ChangeField.AccountNumber,
          ChangeField.AccountHolder, ChangeField.BankAccountType]),
        ("Identity and tax",
         [ChangeField.IdNumber, ChangeField.PassportNumber, ChangeField.PassportCountry,
          ChangeField.TaxNumber, ChangeField.DateOfBirth, ChangeField.EmploymentStart]),
        ("Contact and address (on your tax certificate)",
         [ChangeField.Phone, ChangeField.Email, ChangeField.StreetAddress, ChangeField.Suburb,
          ChangeField.City, ChangeField.PostalCode])
    ];
}

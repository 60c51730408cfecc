using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Services;
using Syderio.Services.CompanyJoin;

namespace Syderio.Views;

/// <summary>
/// The owner's company settings: the company's name, the people in it and the first-time setup
/// run again. The name is saved on the company's own row in the cloud; everything else opens the
/// screens that already do that work.
/// </summary>
public sealed class CompanySettingsWindow : Window
{
    private readonly SupabaseClient _supabase;
    private readonly TextBox _name = new() { Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(6) };
    private readonly TextBlock _message = new() { Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public CompanySettingsWindow(SupabaseClient supabase)
    {
        _supabase = supabase;
        Title = "Company settings";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E));

        var app = Application.Current as App;
        _name.Text = app?.CompanyName ?? "";

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "Company name", Foreground = Brushes.White, FontWeight = FontWeights.Bold });
        panel.Children.Add(_name);
        var save = new Button { Content = "Save the name", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        save.Click += async (_, _) => await SaveNameAsync(save);
        panel.Children.Add(save);
        panel.Children.Add(_message);

        var people = new Button { Content = "People and join requests", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        people.Click += (_, _) => CompanyJoinStartup.OpenPeople(this, _supabase, onRequests: false);
        panel.Children.Add(people);
        var setup = new Button { Content = "Run the company setup again", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        setup.Click += async (_, _) => await CompanyJoinStartup.RunOwnerSetupAgainAsync(this);
        panel.Children.Add(setup);

        var close = new Button { Content = "Close", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
    }

    private async Task SaveNameAsync(Button save)
    {
        string name = _name.Text.Trim();
        if (name.Length == 0)
        {
            _message.Text = JoinMessages.Describe(JoinReason.CompanyNameMissing, JoinContext.CreateCompany);
            return;
        }
        if (!TenantContext.IsKnown)
        {
            _message.Text = "Your company is not known on this computer yet. Sign in and try again.";
            return;
        }
        save.IsEnabled = false;
        try
        {
            await _supabase.EnsureFreshTokenAsync();
            using var http = _supabase.CreateAuthenticatedHttp();
            using var request = new HttpRequestMessage(HttpMethod.Patch, $"/rest/v1/tenants?id=eq.{TenantContext.Require():D}")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
            using var resp = await http.SendAsync(request);
            string body = await resp.Content.ReadAsStringAsync();
            // A success that changed no row means the row-level rules kept this account out.
            bool saved = resp.IsSuccessStatusCode && body.TrimStart().StartsWith("[{", StringComparison.Ordinal);
            _message.Text = saved ? "The company name is saved." : "Only the company's owner can change its name.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logger.Info("[Company] The company name was not saved (" + ex.GetType().Name + ").");
            _message.Text = JoinMessages.Technical;
        }
        finally
        {
            save.IsEnabled = true;
        }
    }
}

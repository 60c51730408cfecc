using System.Reflection;
using System.Text.Json.Nodes;
using Syderio.Data;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public class PersonnelCloudTests
{
    /// <summary>Answers only requests addressed to the app's backend; anything else is a bad gateway.</summary>
    private sealed class BackendOnly(HttpMessageHandler cloud) : DelegatingHandler(cloud)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            request.RequestUri!.Host == new Uri(SupabaseClient.SupabaseUrl).Host
                ? base.SendAsync(request, ct)
                : Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.BadGateway));
    }

    [Fact]
    public async Task SavedRoleDefaultAndPersonalOverrideDecideAPersonsAccess()
    {
        var tenant = Guid.NewGuid();
        var cloud = new CloudFake();
        // The server's RPCs store the row the screen reads back.
        cloud.Rpc = (name, body) =>
        {
            var table = name switch { "set_access_role_default" => "staff_access_role_defaults", "set_staff_access_override" => "staff_access_overrides", _ => null };
            if (table is null) return null;
            var row = new JsonObject { ["tenant_id"] = tenant.ToString() };
            foreach (var (key, value) in body!.AsObject()) row[key[2..]] = value?.DeepClone();
            cloud.Rows(table).Add(row);
            return null;
        };
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        typeof(SupabaseClient).GetProperty("HttpHandlerOverride", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(supabase, new BackendOnly(cloud));
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(tenant);
        var access = new AccessRightsService(supabase);
        var staff = Guid.NewGuid();

        await access.SaveRoleDefaultAsync("engineer", "invoice_project", "view");
        await access.SaveOverrideAsync(staff, "planner", "view");

        var defaults = await access.ListRoleDefaultsAsync("Engineer");
        Assert.Equal(("view", "edit", "off"), (defaults["invoice_project"], defaults["planner"], defaults["salary"]));
        var overrides = await access.ListOverridesAsync(staff);
        Assert.Equal("view", AccessRightsService.EffectiveLevel(defaults["planner"], overrides["planner"]));
        Assert.Equal("edit", AccessRightsService.EffectiveLevel(defaults["diary"], "inherit"));
    }

    [Fact]
    public async Task ChargeOutRateIsReadBackWithItsNotes()
    {
        var cloud = new CloudFake();
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var people = new SensitivePersonnelService(supabase);
        var staff = Guid.NewGuid();

        await people.UpsertRateAsync(new StaffRateRow
            { StaffId = staff, EffectiveFrom = "2026-03-01", ChargeoutRatePerHour = 990m, SourceNotes = "Board rate 2026" }, "Ann");

        var rate = Assert.Single(await people.ListRatesAsync(staff));
        Assert.Equal((990m, "Board rate 2026", "Ann"), (rate.ChargeoutRatePerHour, rate.SourceNotes, rate.ChangedBy));
    }
}

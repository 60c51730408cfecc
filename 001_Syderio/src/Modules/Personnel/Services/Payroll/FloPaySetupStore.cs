using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Services.Payroll;

public sealed class FloPaySetupStore(SupabaseClient? supabase, string? localFolderOverride = null)
{
    private readonly SupabaseClient? _supabase = supabase;
    private readonly string?         _localFolderOverride = localFolderOverride;

    /// <summary>Where the setup currently lives — the cloud or this computer.</summary>
    public Location LastLocation { get; private set; } = Location.ThisComputer;

    // ---- load / save -------------------------------------------------------

    // The read filter, not the workspace: FloPay is reached while viewing another company, so the
    // setup loads against what the grid is showing, not where the session is parked.
    private static Guid Tenant => TenantContext.ReadFilter;

    public string LocalPath(Guid tenant) => Path.Combine(
        _localFolderOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio"),
        $"flopay-setup-{tenant:N}.dat");

    /// <summary>
    /// The cloud is tried first. The local file is only read when the cloud is unavailable, not
    /// signed in, or there is no tenant.
    /// </summary>
    public async Task<FloPaySetup> LoadAsync()
    {
        var tenant = Tenant;

        // A signed-in workspace owns the setup: the cloud copy wins, and a copy from a session
        // where the cloud was unreachable is moved up rather than left to fork away.
        _movedUp = null;
        var cloud = await TryLoadCloudAsync(tenant);
        if (cloud is not null)
        {
            LastLocation = Location.Cloud;
            await MoveLocalCopyUpOnceAsync(tenant, cloud.Value);
            // If a newer local copy has just been moved up, it is returned in place of the older
            // cloud copy.
            return _movedUp ?? cloud.Value.Setup;
        }

        LastLocation = Location.ThisComputer;
        return LoadLocal(tenant);
    }

    /// <summary>
    /// Brings a setup saved on this computer up to the cloud once — only when the cloud holds
    /// no setup or the file is newer than the cloud copy — and then removes the file, so two
    /// computers can no longer hold two answers to the same setup. If the cloud save fails the
    /// file is left exactly as it was, to be tried again on the next load.
    /// </summary>
    private async Task MoveLocalCopyUpOnceAsync(Guid tenant, (FloPaySetup Setup, bool IsCloud) cloud)
    {
        var path = LocalPath(tenant);
        // An empty tenant never moves anything, because the cloud load already returns null for
        // it.
        if (tenant == Guid.Empty || !File.Exists(path)) return;

        try
        {
            var local = LoadLocal(tenant);

            // The cloud wins, but a file that was saved after the cloud copy was written is
            // taken as the newer answer.
            if (cloud.IsCloud && !((local.SavedAtUtc ?? DateTime.MinValue) > (cloud.Setup.SavedAtUtc ?? DateTime.MinValue)))
            {
                Logger.Info("FloPay: the cloud already holds a newer setup; the copy on this computer is removed.");
            }
            else
            {
                // Deliberately left alone if the cloud or the workspace is unreachable: it is
                // tried again on the next load rather than lost.
                if (!await TrySaveCloudAsync(tenant, local with { SavedAtUtc = DateTime.UtcNow })) return;

                // The caller is handed the copy just moved up rather than the older cloud one.
                _movedUp = local;
                Logger.Info("FloPay: setup saved on this computer moved up to the cloud.");
            }

            // The file is deleted only after the cloud is confirmed newer or the upload succeeded.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn("FloPay: local setup copy could not be moved/removed (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// This is kept on the instance and cleared at the start of every load, so only the load that
    /// moved it up returns this copy.
    /// </summary>
    private FloPaySetup? _movedUp;

    public async Task SaveAsync(FloPaySetup setup)
    {
        // The timestamp is set before saving, so whichever copy is written carries the time used
        // later to compare local against cloud.
        setup = setup with { SavedAtUtc = DateTime.UtcNow };

        // Shared data: with a signed-in workspace, settings saved on this computer must
        // reach every user. The single-computer file is only for when there is no one to share with.
        var tenant = TenantContext.Require();
        if (await TrySaveCloudAsync(tenant, setup)) { LastLocation = Location.Cloud; return; }

        SaveLocal(tenant, setup);
        LastLocation = Location.ThisComputer;
    }

    // ---- the single-computer file -----------------------------------------
    //
    // Tenant-scoped by its name and DPAPI-bound to this Windows user on this computer
    // (CurrentUser scope).

    public FloPaySetup LoadLocal(Guid tenant)
    {
        var path = LocalPath(tenant);
        // A missing file means the standard settings.
        if (!File.Exists(path)) return new FloPaySetup();
        try
        {
            var json = Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(path)));
            // An unreadable, undecryptable or malformed file also falls back to the standard
            // settings, and the file stays in place.
            return JsonSerializer.Deserialize<FloPaySetup>(json, Json) ?? new FloPaySetup();
        }
        catch (Exception ex)
        {
            // Deliberately silent about the contents — only the shape of the failure matters.
            Logger.Warn("FloPay: local setup could not be read (" + ex.GetType().Name + "); starting from the standard settings.");
            return new FloPaySetup();
        }
    }

    public void SaveLocal(Guid tenant, FloPaySetup setup)
    {
        var path = LocalPath(tenant);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = Dpapi.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(setup, Json)));
        // Writing to a temp file and then moving it replaces the file in one step, so an
        // interrupted save never leaves a half-written file at the real path.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    // ---- the cloud table ---------------------------------------------------

    private async Task<(FloPaySetup Setup, bool IsCloud)?> TryLoadCloudAsync(Guid tenant)
    {
        // Null means "unknown", and the caller falls back to the local file. An empty result is
        // different: it is a real answer of "nothing stored".
        if (_supabase is null || !_supabase.IsSignedIn || tenant == Guid.Empty) return null;
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var r = await http.GetAsync($"/rest/v1/payroll_setup?tenant_id=eq.{tenant}&select=setup&limit=1");
            if (!r.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            // No row: a confirmed "nothing saved".
            if (doc.RootElement.GetArrayLength() == 0) return (new FloPaySetup(), false);

            var raw = doc.RootElement[0].GetProperty("setup");
            // A row with a null setup still counts as a cloud copy, with a null SavedAtUtc.
            return (raw.ValueKind == JsonValueKind.Null
                        ? new FloPaySetup()
                        : JsonSerializer.Deserialize<FloPaySetup>(raw, Json) ?? new FloPaySetup(), true);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException) { return null; }
    }

    private async Task<bool> TrySaveCloudAsync(Guid tenant, FloPaySetup setup)
    {
        if (_supabase is null || !_supabase.IsSignedIn) return false;
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var body = JsonSerializer.Serialize(new { tenant_id = tenant, setup }, Json);
            using var req = new HttpRequestMessage(HttpMethod.Post,
                "/rest/v1/payroll_setup?on_conflict=tenant_id");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            // Any non-success status reports false, so the caller keeps or writes the local file.
            return (await http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    // ---- json --------------------------------------------------------------

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented               = false,
        Converters                  = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    public enum Location { Cloud, ThisComputer }

    internal static class Dpapi
    {
        /// <summary>
        /// This stops Windows showing any prompt. If user input would be needed, the call fails
        /// instead.
        /// </summary>
        private const int UiForbidden = 1;

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref Blob inBlob, string? desc,
            nint entropy, nint reserved, nint prompt, int flags, out Blob outBlob);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref Blob inBlob, nint desc,
            nint entropy, nint reserved, nint prompt, int flags, out Blob outBlob);

        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint mem);

        private struct Blob { public int Size; public nint Data; }

        public static byte[] Protect(byte[] data)   => Run(data, protect: true);
        public static byte[] Unprotect(byte[] data) => Run(data, protect: false);

        private static byte[] Run(byte[] data, bool protect)
        {
            // The array is pinned so its address stays valid during the native call.
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var input = new Blob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
                var ok = protect
                    ? CryptProtectData(ref input, "FloPay setup", 0, 0, 0, UiForbidden, out var o)
                    : CryptUnprotectData(ref input, 0, 0, 0, 0, UiForbidden, out o);
                // The error code is read right after the failed call, before anything else can
                // overwrite it.
                if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                try
                {
                    var result = new byte[o.Size];
                    Marshal.Copy(o.Data, result, 0, o.Size);
                    return result;
                }
                finally { LocalFree(o.Data); }
            }
            finally { pin.Free(); }
        }
    }
}

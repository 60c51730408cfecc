using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Syderio.Services;

/// <summary>
/// Decides which product face to show. It uses the company's plan from the
/// cloud, the last plan seen on this computer and what the installer put here.
/// A company counts as a time-capture customer when one of the three time
/// modules (timesheets, task planner, planner) is enabled.
/// </summary>
public static class ProductPlanPolicy
{
    /// <summary>The modules that make a company a time-capture customer.</summary>
    public static readonly string[] TimeModules = ["timesheets", "task_planner", "planner"];

    /// <summary>How often the app re-reads the company's plan.</summary>
    public static readonly TimeSpan ReadEvery = TimeSpan.FromMinutes(30);

    /// <summary>
    /// One row per module per company. SydeRio when an enabled time module is
    /// present, FloDrive when there are rows but none of them is an enabled time
    /// module, Unknown when there are no rows at all.
    /// </summary>
    public static PlanProduct FromRows(IEnumerable<(string appName, bool enabled)>? rows)
    {
        // A null sequence is treated like an empty one, so the answer is Unknown rather than
        // FloDrive.
        if (rows == null) return PlanProduct.Unknown;

        bool sawAny = false;
        foreach (var (appName, enabled) in rows)
        {
            // Any row counts, even a disabled one or one for another module, so a company with
            // rows but no enabled time module lands on FloDrive.
            sawAny = true;
            if (!enabled) continue;
            // Names are trimmed and compared ignoring case, so " Timesheets " still matches
            // "timesheets".
            string name = (appName ?? "").Trim();
            foreach (string module in TimeModules)
                if (string.Equals(name, module, StringComparison.OrdinalIgnoreCase))
                    return PlanProduct.SydeRio;
        }
        // One enabled time module anywhere returns SydeRio early; this line is reached only when
        // none matched.
        return sawAny ? PlanProduct.FloDrive : PlanProduct.Unknown;
    }

    /// <summary>
    /// Reads the RPC body [{"app_name":"timesheets","enabled":true},...].
    /// Returns false when the body is not of that shape.
    /// </summary>
    public static bool TryReadRows(string? json, out List<(string appName, bool enabled)> rows)
    {
        // The out list is empty whenever false is returned, so a caller never sees a half-read
        // body.
        rows = [];
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return false;
            List<(string, bool)> found = [];
            foreach (JsonElement item in doc.RootElement.EnumerateArray())
            {
                // One malformed element rejects the whole body instead of skipping it, so a partly
                // read plan never decides the product.
                if (item.ValueKind != JsonValueKind.Object) return false;
                if (!item.TryGetProperty("app_name", out JsonElement name) || name.ValueKind != JsonValueKind.String) return false;
                // Only JSON true or false is accepted; "true" as a string or 1 fails the shape
                // check.
                if (!item.TryGetProperty("enabled", out JsonElement en) || (en.ValueKind != JsonValueKind.True && en.ValueKind != JsonValueKind.False)) return false;
                found.Add((name.GetString() ?? "", en.GetBoolean()));
            }
            // An empty array is a valid body and gives zero rows, which FromRows turns into
            // Unknown.
            rows = found;
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Unknown for a body that cannot be read, otherwise
    /// <see cref="FromRows"/> on its rows.</summary>
    public static PlanProduct FromJson(string? json) =>
        TryReadRows(json, out List<(string appName, bool enabled)> rows) ? FromRows(rows) : PlanProduct.Unknown;

    /// <summary>
    /// The cloud wins, then the last answer seen, then the installer. With all
    /// three unknown the result is SydeRio.
    /// </summary>
    public static PlanProduct Resolve(PlanProduct cloud, PlanProduct lastKnown, PlanProduct installer)
    {
        // Order matters: a fresh cloud answer overrides a stale setting, and the setting overrides
        // the installer.
        if (cloud != PlanProduct.Unknown) return cloud;
        if (lastKnown != PlanProduct.Unknown) return lastKnown;
        if (installer != PlanProduct.Unknown) return installer;
        // With nothing known the app defaults to the time-capture product.
        return PlanProduct.SydeRio;
    }

    /// <summary>
    /// Which face to run, whether a switch notice is owed and whether the
    /// launch waits for the full install.
    /// </summary>
    /// <param name="cloud">What the cloud plan check last said.</param>
    /// <param name="lastKnown">What was last written to the plan setting.</param>
    /// <param name="installer">What bundle the installer put on this computer.</param>
    /// <param name="ranAsFloDrive">Set while this computer has run the FloDrive face.</param>
    /// <param name="installComplete">Whether the full install is present.</param>
    public static ProductDecision Decide(PlanProduct cloud, PlanProduct lastKnown, PlanProduct installer, bool ranAsFloDrive, bool installComplete = true)
    {
        PlanProduct plan = Resolve(cloud, lastKnown, installer);
        // SydeRio with the full install missing runs the FloDrive face until the install is there.
        bool waitingOnInstall = plan == PlanProduct.SydeRio && !installComplete;
        // A computer that has run FloDrive and now resolves to SydeRio owes the switch notice
        // first and keeps the FloDrive face until it is acknowledged; while waiting on the install
        // no notice is owed yet.
        bool turningOff = plan == PlanProduct.SydeRio && ranAsFloDrive && !waitingOnInstall;
        // SydeRio is shown only when the plan is SydeRio, no notice is owed and the install is
        // complete; every other case shows FloDrive.
        ProductFace face = plan == PlanProduct.SydeRio && !turningOff && !waitingOnInstall
            ? ProductFace.SydeRio
            : ProductFace.FloDrive;
        return new ProductDecision(plan, face, turningOff, waitingOnInstall);
    }

    /// <summary>Lower-case product name as stored in settings.</summary>
    public static string ToSetting(PlanProduct plan) => plan switch
    {
        PlanProduct.FloDrive => "flodrive",
        PlanProduct.SydeRio => "syderio",
        _ => "",
    };

    /// <summary>
    /// Reads what ToSetting wrote; case and surrounding spaces are ignored, and an empty or unknown
    /// value gives Unknown.
    /// </summary>
    public static PlanProduct FromSetting(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "flodrive" => PlanProduct.FloDrive,
        "syderio" => PlanProduct.SydeRio,
        _ => PlanProduct.Unknown,
    };

    /// <summary>Product argument for the installer: "flodrive" for FloDrive,
    /// "syderio" otherwise.</summary>
    public static string ProductArgument(PlanProduct installer) =>
        installer == PlanProduct.FloDrive ? "flodrive" : "syderio";

    /// <summary>Whether this face captures time.</summary>
    public static bool CapturesTime(ProductFace face) => face == ProductFace.SydeRio;

    /// <summary>Window title for the face.</summary>
    public static string WindowTitle(ProductFace face, string versionDisplay) =>
        (face == ProductFace.FloDrive ? "FloDrive v" : "Syderio v") + versionDisplay;

    /// <summary>Tray tooltip text.</summary>
    public static string TrayText(ProductFace face) =>
        face == ProductFace.FloDrive ? TurnedOffNoticeTitle : "Syderio - Time Capture Assistant";

    /// <summary>The tray menu item that opens the window.</summary>
    public static string TrayOpenText(ProductFace face) =>
        face == ProductFace.FloDrive ? "Open FloDrive" : "Open Syderio";

    /// <summary>Sidebar footer name.</summary>
    public static string SidebarName(ProductFace face) => ProductName(face);

    /// <summary>The short name of the face being shown.</summary>
    public static string ProductName(ProductFace face) =>
        face == ProductFace.FloDrive ? TurnedOffNoticeTitle : "Syderio";

    /// <summary>Notice texts shown when the company's product changes.</summary>
    public const string SwitchNoticeText = "Your company now uses SydeRio. SydeRio books your hours from the files you work on. You can see and change every entry.";
    /// <summary>
    /// TurnedOffNoticeTitle doubles as the FloDrive tray text and product name, so changing it
    /// changes those too.
    /// </summary>
    public const string TurnedOffNoticeText = "Your company now uses FloDrive only. FloDrive does not book hours, so time capture stops now. The app restarts once to finish the change.";
    public const string TurnedOffNoticeTitle = "FloDrive";
    public const string SwitchNoticeTitle = "SydeRio";

    /// <summary>Title of the drive wait, which holds on every product.</summary>
    public const string DriveOfflineTitle = "FloDrive is offline";

    /// <summary>
    /// The same text serves both faces; only the product name in it changes.
    /// </summary>
    public static string DriveOfflineText(ProductFace face, string driveRoot)
    {
        string name = ProductName(face);
        return "Your files have not been deleted. " + name + " has paused syncing and asked Windows to remount FloDrive. " +
               name + " opens automatically when " + driveRoot + " is healthy again.";
    }

    /// <summary>Text shown while the app restarts for the person now signed in.</summary>
    public static string PersonRestartText(ProductFace face) =>
        ProductName(face) + " is restarting so your time on this computer is kept as your own.";

    /// <summary>Setting key for the last plan read from the cloud.</summary>
    public const string LastKnownPlanSetting = "Product.LastKnownPlan";

    /// <summary>Setting key that is "1" while this computer has run the FloDrive face.</summary>
    public const string RanAsFloDriveSetting = "Product.RanAsFloDrive";
}

/// <summary>
/// What the installer put this computer on, worked out from the installer's
/// file name or the value it wrote to the registry.
/// </summary>
public static class InstallerProduct
{
    public const string RegistryKeyPath = @"Software\Syderio";
    public const string RegistryValueName = "DownloadedAs";

    /// <summary>
    /// Reads a file name or its full path. Unknown unless exactly one product
    /// is named.
    /// </summary>
    public static PlanProduct FromFileName(string? pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName)) return PlanProduct.Unknown;
        string name = pathOrName.Trim();
        // Both separators are handled so a path from either form reduces to the bare file name,
        // and folder names cannot name a product.
        int slash = Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/'));
        if (slash >= 0) name = name[(slash + 1)..];
        name = name.ToLowerInvariant();
        // A name with both products or neither is ambiguous and gives Unknown, e.g.
        // "syderio-flodrive-setup.exe".
        bool floDrive = name.Contains("flodrive", StringComparison.Ordinal);
        bool sydeRio = name.Contains("syderio", StringComparison.Ordinal);
        if (floDrive && !sydeRio) return PlanProduct.FloDrive;
        if (sydeRio && !floDrive) return PlanProduct.SydeRio;
        return PlanProduct.Unknown;
    }

    /// <summary>The value the installer writes into the registry: a product
    /// name, otherwise read as a file name.</summary>
    public static PlanProduct FromRegistryValue(string? value)
    {
        string v = (value ?? "").Trim();
        // Exact product names are checked first; anything else, such as a stored installer path,
        // is read as a file name.
        if (v.Equals("FloDrive", StringComparison.OrdinalIgnoreCase)) return PlanProduct.FloDrive;
        if (v.Equals("SydeRio", StringComparison.OrdinalIgnoreCase)) return PlanProduct.SydeRio;
        return FromFileName(v);
    }

    /// <summary>
    /// Reads the installer's value from HKCU, then from HKLM, each in the 64-bit
    /// and then the 32-bit registry view. The first known product wins.
    /// </summary>
    public static PlanProduct Read(string keyPath = RegistryKeyPath)
    {
        // Per-user values win over machine values, and the 64-bit view is tried before the 32-bit
        // one.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                    using Microsoft.Win32.RegistryKey? key = baseKey.OpenSubKey(keyPath);
                    // A missing key, a missing value or a non-string value all come out as Unknown
                    // and the search goes on.
                    PlanProduct found = FromRegistryValue(key?.GetValue(RegistryValueName) as string);
                    if (found != PlanProduct.Unknown) return found;
                }
                catch { /* a view that cannot be opened is skipped */ }
            }
        return PlanProduct.Unknown;
    }
}

/// <summary>
/// Holds the current product decision for this launch and persists the last
/// plan seen and whether this computer has run the FloDrive face.
/// </summary>
public sealed class ProductFaceState
{
    private readonly Func<string, string?> _get;
    private readonly Action<string, string> _set;
    private readonly PlanProduct _installer;
    private readonly bool _installComplete;
    private PlanProduct _cloud;
    private PlanProduct _lastKnown;
    private bool _ran;

    public ProductFaceState(Func<string, string?> get, Action<string, string> set, PlanProduct installer, bool installComplete = true)
    {
        _get = get;
        _set = set;
        _installer = installer;
        _installComplete = installComplete;
        // Settings that throw on read count as absent, so construction does not fail on a broken
        // store.
        _lastKnown = ProductPlanPolicy.FromSetting(Safe(() => _get(ProductPlanPolicy.LastKnownPlanSetting)));
        _ran = Safe(() => _get(ProductPlanPolicy.RanAsFloDriveSetting)) == "1";
        // The cloud is Unknown here, so the first decision rests on the last known plan and the
        // installer.
        Current = Recompute();
        // Must follow Recompute: the flag is set only once the FloDrive face is actually chosen.
        RememberFloDriveFace();
    }

    public ProductDecision Current { get; private set; }

    public ProductFace Face => Current.Face;
    public PlanProduct Plan => Current.Plan;
    public bool IsFloDrive => Current.Face == ProductFace.FloDrive;

    /// <summary>Whether a switch notice is owed. Cleared by <see cref="AcknowledgeSwitch"/>.</summary>
    public bool SwitchNoticeOwed => Current.SwitchNoticeOwed;

    /// <summary>Whether the current face captures time.</summary>
    public bool CapturesTime => ProductPlanPolicy.CapturesTime(Current.Face);

    public PlanProduct Installer => _installer;

    /// <summary>Records a cloud answer and recomputes. Reports a fall from
    /// SydeRio to FloDrive, or a newly owed switch notice.</summary>
    public ProductChange ApplyCloud(PlanProduct cloud)
    {
        // An Unknown cloud answer changes nothing, so a failed plan read never overwrites the last
        // known plan.
        if (cloud == PlanProduct.Unknown) return ProductChange.None;

        ProductDecision before = Current;
        _cloud = cloud;
        // Kept in memory even when saving fails, so this launch still follows the cloud answer.
        _lastKnown = cloud;
        TrySet(ProductPlanPolicy.LastKnownPlanSetting, ProductPlanPolicy.ToSetting(cloud));

        Current = Recompute();
        RememberFloDriveFace();
        // Checked before the notice case: a fall to FloDrive is reported even if a notice was owed
        // before.
        if (before.Face == ProductFace.SydeRio && Current.Face == ProductFace.FloDrive) return ProductChange.TurnedToFloDrive;
        if (!before.SwitchNoticeOwed && Current.SwitchNoticeOwed) return ProductChange.SwitchNoticeOwed;
        return ProductChange.None;
    }

    /// <summary>
    /// Clears the owed switch notice. Returns false when the cleared flag could
    /// not be saved; nothing is changed then.
    /// </summary>
    public bool AcknowledgeSwitch()
    {
        // Nothing owed means nothing to save, which counts as success.
        if (!Current.SwitchNoticeOwed) return true;
        // The flag is cleared in memory only after it is saved, so a failed save leaves the notice
        // owed on the next launch too.
        if (!TrySet(ProductPlanPolicy.RanAsFloDriveSetting, "")) return false;
        _ran = false;
        Current = Recompute();
        return true;
    }

    public bool WaitsForFullInstall => Current.WaitsForFullInstall;

    private ProductDecision Recompute() =>
        ProductPlanPolicy.Decide(_cloud, _lastKnown, _installer, _ran, _installComplete);

    /// <summary>
    /// Records that this computer runs the FloDrive face, once it does and the
    /// flag is not yet set.
    /// </summary>
    private void RememberFloDriveFace()
    {
        // Writes only on the first FloDrive launch, and retries on later calls if the write
        // failed.
        if (Current.Face != ProductFace.FloDrive || _ran) return;
        if (TrySet(ProductPlanPolicy.RanAsFloDriveSetting, "1")) _ran = true;
    }

    private bool TrySet(string key, string value)
    {
        try { _set(key, value); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Any read failure becomes null, which the callers treat as an absent setting.
    /// </summary>
    private static string? Safe(Func<string?> read) { try { return read(); } catch { return null; } }
}

/// <summary>
/// Spaces product restarts out: a restart is allowed when there was none, the
/// last one cannot be read, or at least <see cref="MinimumGap"/> has passed.
/// </summary>
public static class ProductRestartPolicy
{
    public static readonly TimeSpan MinimumGap = TimeSpan.FromMinutes(10);

    public static bool MayRestart(string? lastRestartUtcText, DateTime utcNow)
    {
        // No or unreadable timestamp allows a restart so a bad setting cannot block restarts
        // forever.
        if (string.IsNullOrWhiteSpace(lastRestartUtcText)) return true;
        if (!DateTime.TryParse(lastRestartUtcText, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime last))
            return true;
        TimeSpan gap = utcNow.ToUniversalTime() - last.ToUniversalTime();
        // A negative gap, from a timestamp in the future or a clock change, allows a restart
        // instead of blocking until that time.
        return gap < TimeSpan.Zero || gap >= MinimumGap;
    }
}

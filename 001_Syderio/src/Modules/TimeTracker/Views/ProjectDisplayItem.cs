/*
 * A bindable row model for a projects list. It holds plain settable project details plus two
 * status indicators: filing binding and the server PM role. Each indicator's glyph, display text,
 * tooltip or brush is computed from private backing fields. The indicator setters skip writes that
 * change nothing, and otherwise raise change notifications for every derived property that reads
 * them so bound views refresh. Filing counts are supplied separately through SetFilingCounts and
 * affect only the display text.
 */
using System.ComponentModel;
using System.Windows.Media;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// Backing item type for ProjectsPage — exposed as public so XAML compilation can find it.
/// </summary>
public class ProjectDisplayItem : INotifyPropertyChanged
{
    public int Id { get; set; }
    /// <summary>Cloud projects.id (GUID) — server PM role keys off this.</summary>
    public System.Guid? CloudId { get; set; }
    /// <summary>
    /// These auto-properties raise no PropertyChanged, so changes made after the item is bound are
    /// not pushed to the view.
    /// </summary>
    public string Name { get; set; } = "";
    public string Company { get; set; } = "";
    public string Department { get; set; } = "";
    public bool Active { get; set; }
    public int AssignedCount { get; set; }

    /// <summary>"Active" / "Archived" — drives the dark-pill badge in the list.</summary>
    public string StatusText => Active ? "Active" : "Archived";

    // ------------------------------------------------------------------
    // Filing-binding status light. Bindable so the dot re-renders as
    // soon as the status is set.
    private FolderTemplateService.FilingBindingStatus _filingStatus = FolderTemplateService.FilingBindingStatus.Unknown;
    /// <summary>
    /// The linked and total counts are read only by FilingStatusDisplay.
    /// </summary>
    private int _filingLinked;
    private int _filingTotal;
    public FolderTemplateService.FilingBindingStatus FilingStatus
    {
        get => _filingStatus;
        set
        {
            // The equality guard stops an unchanged value from re-raising all four notifications.
            if (_filingStatus == value) return;
            _filingStatus = value;
            OnPropertyChanged(nameof(FilingStatus));
            OnPropertyChanged(nameof(FilingStatusGlyph));
            OnPropertyChanged(nameof(FilingStatusDisplay));
            OnPropertyChanged(nameof(FilingStatusTooltip));
        }
    }

    /// <summary>Counts for the subtext below the light: "3/7" for green/orange/red,
    /// "3/7 (default)" or "default" for tenant-default, "—" for unknown.</summary>
    public void SetFilingCounts(int linked, int total)
    {
        // There is no equality check here, and only FilingStatusDisplay is notified, because the
        // glyph and tooltip do not depend on the counts.
        _filingLinked = linked;
        _filingTotal = total;
        OnPropertyChanged(nameof(FilingStatusDisplay));
    }

    public string FilingStatusGlyph => FilingStatus switch
    {
        FolderTemplateService.FilingBindingStatus.Green => "🟢",
        FolderTemplateService.FilingBindingStatus.Orange => "🟠",
        FolderTemplateService.FilingBindingStatus.Red => "🔴",
        FolderTemplateService.FilingBindingStatus.UsesTenantDefault => "⚪",
        _ => "—"
    };

    /// <summary>
    /// For UsesTenantDefault with counts 3 and 7 this gives "3/7 (default)", and with a total of 0
    /// it gives "default". Green, Orange and Red show raw counts, so 0 and 0 gives "0/0".
    /// </summary>
    public string FilingStatusDisplay => FilingStatus switch
    {
        FolderTemplateService.FilingBindingStatus.UsesTenantDefault
            => _filingTotal > 0 ? $"{_filingLinked}/{_filingTotal} (default)" : "default",
        FolderTemplateService.FilingBindingStatus.Unknown => "—",
        _ => $"{_filingLinked}/{_filingTotal}"
    };

    /// <summary>
    /// The fallback branch covers Unknown, which is the initial status.
    /// </summary>
    public string FilingStatusTooltip => FilingStatus switch
    {
        FolderTemplateService.FilingBindingStatus.Green
            => "All purposes have a folder linked.",
        FolderTemplateService.FilingBindingStatus.Orange
            => "Some purposes still need a folder. Click 📁 Filing structure to map them.",
        FolderTemplateService.FilingBindingStatus.Red
            => "No filing structure set. Click 📁 Filing structure to set one up.",
        FolderTemplateService.FilingBindingStatus.UsesTenantDefault
            => "Uses the company-default filing structure.",
        _ => "Filing status not yet loaded."
    };

    // ------------------------------------------------------------------
    // Server-managed PM role indicator:
    //   on  ✦ — Flo is server PM appointed for this project (violet)
    //   off · — no role (muted)
    //   ◌     — state not confirmed (amber)
    private bool _floPmOn;
    public bool FloPmOn
    {
        get => _floPmOn;
        set
        {
            // FloPmOn and FloPmStateKnown notify the same three derived properties, because the
            // glyph, tooltip and colour each read both fields.
            if (_floPmOn == value) return;
            _floPmOn = value;
            OnPropertyChanged(nameof(FloPmOn));
            OnPropertyChanged(nameof(FloPmGlyph));
            OnPropertyChanged(nameof(FloPmTooltip));
            OnPropertyChanged(nameof(FloPmColour));
        }
    }

    /// <summary>
    /// This defaults to false, so a new item shows the amber unconfirmed marker until the state is
    /// marked known.
    /// </summary>
    private bool _floPmStateKnown;
    public bool FloPmStateKnown
    {
        get => _floPmStateKnown;
        set
        {
            if (_floPmStateKnown == value) return;
            _floPmStateKnown = value;
            OnPropertyChanged(nameof(FloPmStateKnown));
            OnPropertyChanged(nameof(FloPmGlyph));
            OnPropertyChanged(nameof(FloPmTooltip));
            OnPropertyChanged(nameof(FloPmColour));
        }
    }

    /// <summary>
    /// Whether the state is known is checked first, so FloPmOn set to true still shows "◌" while
    /// the state is unconfirmed. The tooltip and colour follow the same precedence.
    /// </summary>
    public string FloPmGlyph => !_floPmStateKnown ? "◌" : (_floPmOn ? "✦" : "·");

    public string FloPmTooltip => !_floPmStateKnown
        ? "The server PM role for this project is not confirmed right now. Click after it loads or when it can be read again."
        : (_floPmOn
            ? "Server-managed PM is enabled for this project. Click to remove Flo as project PM (next scheduled pass will reflect the change)."
            : "Server-managed PM is disabled for this project. Click to appoint Flo as project PM.");

    public string ProjectManager { get; set; } = "";

    /// <summary>Unresolved-state marker colour: amber #A16E00; on: light violet #C4B5FD; off: muted #555570.</summary>
    public Brush FloPmColour => !_floPmStateKnown
        ? new SolidColorBrush(Color.FromRgb(0xA1, 0x6E, 0x00))
        : (_floPmOn
            ? new SolidColorBrush(Color.FromRgb(0xC4, 0xB5, 0xFD))
            : new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x70)));

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The null-conditional invoke makes this a no-op when nothing has subscribed to the event.
    /// </summary>
    private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

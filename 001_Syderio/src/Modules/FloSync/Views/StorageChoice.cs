using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// One storage the picker can offer, together with the scope it applies to.
/// </summary>
internal sealed record StorageChoice(StorageOption Option, StorageScope Scope);

/// <summary>
/// One row in the storage picker: its kind, its name, whether it can be chosen, the note shown
/// with it and the opacity it is drawn with.
/// </summary>
internal sealed record PickerRowInfo(StorageKind Kind, string Name, bool Available, string Note, double Opacity);

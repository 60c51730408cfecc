namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Choice made when checking the company marker.
/// </summary>
public enum CompanyDecision { Ok, CreateMarker, AdoptCloudId, Mismatch, NewKeyMarker }

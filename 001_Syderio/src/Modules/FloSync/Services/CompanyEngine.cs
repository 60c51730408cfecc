namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Sync engine used by a company.
/// </summary>
public enum CompanyEngine { Resilio, Flosync }

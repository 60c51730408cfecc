namespace Syderio.Services.CompanyJoin;

/// <summary>
/// Исход пошага "поиск домена в компаниях" (шаг 6 роутера).
/// </summary>
public sealed record FindStep(bool CompanyAlready, NoCompanyScreenState State);

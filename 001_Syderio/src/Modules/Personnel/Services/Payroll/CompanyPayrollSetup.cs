namespace Syderio.Modules.Personnel.Services.Payroll
{
    /// <summary>
    /// Describes a single registration method and the status attached to it.
    /// </summary>
    public sealed record RegistrationSetting
    {
        /// <summary>The registration number issued by SARS (e.g. PAYE registration number).</summary>
        public string? Reference { get; init; }

        /// <summary>The registration status value (matches one of the <see cref="RegistrationStatus"/> members).</summary>
        public RegistrationStatus? Status { get; init; }

        /// <summary>Was the record reviewed at registration</summary>
        public bool Reviewed { get; init; }
    }

    /// <summary>
    /// Persisted per-company payroll setup. Holds the three registration
    /// references (PAYE / SDL / UIF), their SARS registration
    /// statuses, and the employer business contact details.
    /// One row per company code.
    /// </summary>
    public sealed record CompanyPayrollSetup
    {
        /// <summary>Company code.</summary>
        public string Code { get; init; } = string.Empty;

        /// <summary>PAYE registration details.</summary>
        public RegistrationSetting Paye { get; init; } = new();

        /// <summary>UIF registration details.</summary>
        public RegistrationSetting Uif { get; init; } = new();

        /// <summary>SDL registration details.</summary>
        public RegistrationSetting Sdl { get; init; } = new();

        /// <summary>Trading name + business contact info.</summary>
        public EmployerDetails Details { get; init; } = new();
    }

    /// <summary>
    /// Per-company employer business contact details used for the
    /// UIF (DoL) Electronic Contributions file.
    /// </summary>
    public sealed record EmployerDetails
    {
        /// <summary>
        /// All members are nullable, so a company with no contact details saved yet is a valid
        /// value; readers must handle null for every field.
        /// </summary>
        public string? TradingName { get; init; }
        public string? ContactFirstName { get; init; }
        public string? ContactSurname { get; init; }
        public string? ContactPosition { get; init; }
        public string? ContactBusinessTel { get; init; }
        public string? ContactCell { get; init; }
        public string? ContactEmail { get; init; }
        /// <summary>
        /// Held as a string, so any leading zeros in the code are kept as entered.
        /// </summary>
        public string? Sic7Code { get; init; }
        public string? StreetNumber { get; init; }
        public string? StreetName { get; init; }
        public string? Suburb { get; init; }
        public string? City { get; init; }
        public string? Province { get; init; }
        public string? PostalCode { get; init; }
        /// <summary>
        /// Defaults to "ZA" only when the property is not set; an explicit null or other code from
        /// storage replaces it.
        /// </summary>
        public string? CountryCode { get; init; } = "ZA";
        /// <summary>
        /// Kept separate from Uif.Reference on the owning setup, so the two values can differ and
        /// neither is filled from the other.
        /// </summary>
        public string? UifDolReference { get; init; }
    }


}

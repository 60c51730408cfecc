/*
 * Six stages numbered from 1 to 6, so the default value zero matches no member.
 */
using Syderio.Services;

namespace Syderio.Modules.Invoice.Models
{
    public enum CyvenixStage
    {
        Inception = 1,
        ConceptAndViability,
        DesignDevelopment,
        DocumentationAndProcurement,
        ContractAdminAndInspection,
        CloseOut,
    }
}

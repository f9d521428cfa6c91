using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    /// <summary>
    /// Usage of one organisation, one row of a usage breakdown.
    /// </summary>
    [DataContract]
    public class OrganisationUsage
    {
    }
}

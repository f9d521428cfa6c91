using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    /// <summary>
    /// Entity information returned when an activation token is consumed.
    /// </summary>
    [DataContract]
    public class EntityApPortalBrief
    {
    }
}

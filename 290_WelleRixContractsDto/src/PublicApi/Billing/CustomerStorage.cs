using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    /// <summary>
    /// Storage used by one customer, one row of a storage breakdown.
    /// </summary>
    [DataContract]
    public class CustomerStorage
    {
    }
}

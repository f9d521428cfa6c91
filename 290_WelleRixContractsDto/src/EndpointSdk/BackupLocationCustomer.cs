using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    /// <summary>
    /// A customer already using a tested backup location.
    /// </summary>
    [DataContract]
    public class BackupLocationCustomer
    {
    }
}

using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    /// <summary>
    /// Total backup usage of one customer for the reported month.
    /// </summary>
    [DataContract]
    public class CustomerTotalBackupUsage
    {
    }
}

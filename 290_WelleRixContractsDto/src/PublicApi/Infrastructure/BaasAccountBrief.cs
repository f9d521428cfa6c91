using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    /// <summary>
    /// Offsite storage account as listed in the public interface.
    /// </summary>
    [DataContract]
    public class BaasAccountBrief
    {
    }
}

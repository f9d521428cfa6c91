using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.BaasApi
{
    /// <summary>
    /// Storage used on an offsite server's locations.
    /// </summary>
    [DataContract]
    public class OffsiteLocationStorageInfo
    {
    }
}

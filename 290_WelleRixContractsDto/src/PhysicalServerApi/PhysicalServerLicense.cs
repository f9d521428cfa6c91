/*
 * Wraps a single license Key string for transfer.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerLicense
    {
        [DataMember]
        public string Key { get; set; }
    }
}

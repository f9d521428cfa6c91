/*
 * Carries one on/off flag for auto configuration as a data contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class AutoConfigurationSettingBrief
    {
        [DataMember]
        public bool AutoConfigurationSettingEnabled { get; set; }
    }
}

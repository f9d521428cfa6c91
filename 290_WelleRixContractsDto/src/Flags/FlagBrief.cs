/*
 * Carries one flag's id and whether that flag is enabled, as a data contract.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Flags
{
    [DataContract]
    public class FlagBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
    }
}

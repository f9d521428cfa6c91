/*
 * Data contract pairing a config backup status with a SendEmail flag; the flag reads false when it
 * is omitted.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointManagerConfigBackupDetails
    {
        [DataMember]
        public ConfigBackupStatus Status { get; set; }

        [DataMember]
        public bool SendEmail { get; set; }
    }
}

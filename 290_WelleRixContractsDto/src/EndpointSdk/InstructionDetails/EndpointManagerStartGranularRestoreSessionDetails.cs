/*
 * Instruction details that open a granular restore session for one endpoint at a given backup
 * version, realm and backup location.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerStartGranularRestoreSessionDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        [DataMember]
        public DateTime BackupVersion { get; set; }

        [DataMember]
        public string RealmId { get; set; }

        [DataMember]
        public LocationDetails BackupLocation { get; set; }
    }
}

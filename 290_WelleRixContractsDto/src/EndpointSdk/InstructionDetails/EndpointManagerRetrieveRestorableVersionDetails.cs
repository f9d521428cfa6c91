/*
 * Instruction details listing the endpoints whose restorable versions are requested from one
 * backup location. LocationDetails comes from the imported EndpointApi namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerRetrieveRestorableVersionDetails
    {
        [DataMember]
        public List<EndpointIdentifier> EndpointIdentifiers { get; set; }

        [DataMember]
        public LocationDetails BackupLocation { get; set; }
    }
}

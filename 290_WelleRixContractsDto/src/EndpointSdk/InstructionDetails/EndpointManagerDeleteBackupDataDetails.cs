/*
 * Instruction details listing endpoints of one customer entity whose backup data is to be deleted.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerDeleteBackupDataDetails
    {
        /// <summary>
        /// DataContractSerializer skips constructors when it deserializes. Because bool already
        /// defaults to false, both paths still leave FollowUpWithEndpointDeletion false.
        /// </summary>
        public EndpointManagerDeleteBackupDataDetails()
        {
            FollowUpWithEndpointDeletion = false;
        }

        [DataMember]
        public string CustomerEntityId { get; set; }

        [DataMember]
        public List<EndpointIdentifier> EndpointIdentifiers { get; set; }

        [DataMember]
        public bool FollowUpWithEndpointDeletion { get; set; }
    }
}

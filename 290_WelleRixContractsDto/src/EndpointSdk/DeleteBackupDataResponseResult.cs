/*
 * Reports one endpoint's outcome of deleting backup data. The delete-backup-data response carries
 * a list of these.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class DeleteBackupDataResponseResult
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public DeleteBackupDataResult DeleteBackupDataResult { get; set; }
    }
}

/*
 * Response listing drives, using the drive-management drive type.
 */
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveDriveListResponse
    {
        [DataMember]
        public List<LannotoDriveInfo> Drives { get; set; }
    }
}

/*
 * Response listing directories, using the drive-management directory type, together with the
 * parent they were listed under.
 */
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveDirectoryListResponse
    {
        [DataMember]
        public List<LannotoDirectoryInfo> Directories { get; set; }

        [DataMember]
        public string Parent { get; set; }
    }
}

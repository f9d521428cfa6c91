/*
 * Request to create NewFolderName under ParentPath on the host named by HostId, all as strings.
 */
namespace WelleRix.Contracts.Dto.BaasApi
{
    using System.Runtime.Serialization;

    [DataContract]
    public class CreateFolderInfo
    {
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string ParentPath { get; set; }
        [DataMember]
        public string NewFolderName { get; set; }
    }
}

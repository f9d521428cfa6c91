/*
 * Request to list DirectoryPath on a host, with a flag to leave out hidden or system entries.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.BaasApi
{
    [DataContract]
    public class ListDirectoryInfo
    {
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string DirectoryPath { get; set; }
        [DataMember]
        public bool IgnoreHiddenOrSystem { get; set; }
    }
}

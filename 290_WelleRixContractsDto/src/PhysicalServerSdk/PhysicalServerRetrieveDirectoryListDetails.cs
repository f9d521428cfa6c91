/*
 * Asks for a directory listing under ParentDirectory, with a flag for leaving out hidden or system
 * entries.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerRetrieveDirectoryListDetails
    {
        [DataMember] public string ParentDirectory { get; set; }
        [DataMember] public bool IgnoreHiddenOrSystem { get; set; }
    }
}

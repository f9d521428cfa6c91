/*
 * Request contract naming a new directory and the parent directory it is to be created under.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerCreateDirectoryDetails
    {
        [DataMember] 
        public string ParentDirectory { get; set; }
        
        [DataMember] 
        public string DirectoryName { get; set; }
    }
}

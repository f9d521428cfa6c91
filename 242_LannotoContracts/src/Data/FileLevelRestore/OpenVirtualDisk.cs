/*
 * Adds a directory to the fields it inherits from ListVirtualDisk.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class OpenVirtualDisk : ListVirtualDisk
    {
        [DataMember]
        public string Directory { get; set; }
    }
}

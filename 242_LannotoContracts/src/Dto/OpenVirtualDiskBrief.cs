/*
 * Extends ListVirtualDiskBrief with a directory, so every base member is serialized too.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class OpenVirtualDiskBrief : ListVirtualDiskBrief
    {
        [DataMember]
        public string Directory { get; set; }
    }
}

/*
 * Extends the virtual disk description with a directory string.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class OpenVirtualDiskBrief : ListVirtualDiskBrief
    {
        [DataMember]
        public string Directory { get; set; }
    }
}

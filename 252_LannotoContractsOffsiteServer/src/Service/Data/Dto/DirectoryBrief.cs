/*
 * Names one directory by full path and by folder name; the two are not checked against each other.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class DirectoryBrief
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "folderName")]
        public string FolderName { get; set; }
    }
}

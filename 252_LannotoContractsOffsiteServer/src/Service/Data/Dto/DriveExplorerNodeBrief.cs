/*
 * Extends TreeNodeBrief with a directory's full path and whether it has files or child
 * directories.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class DriveExplorerNodeBrief : TreeNodeBrief
    {
        /// <summary>
        /// Serialized under the name data rather than directoryFullPath, so readers must look for
        /// the path in that member.
        /// </summary>
        [DataMember(Name = "data")]
        public string DirectoryFullPath { get; set; }

        [DataMember(Name = "hasFiles")]
        public bool HasFiles { get; set; }

        [DataMember(Name = "hasChildDirectories")]
        public bool HasChildDirectories { get; set; }
    }
}

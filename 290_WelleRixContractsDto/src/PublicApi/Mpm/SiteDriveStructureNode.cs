/*
 * A Node in a site's drive tree that adds the drive id, the original parent id and whether the
 * entry is a folder.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [System.Runtime.Serialization.DataContract]
    public class SiteDriveStructureNode : Infrastructure.Node
    {
        [System.Runtime.Serialization.DataMember]
        public string OriginalParentId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DriveId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool IsFolder { get; set; }
    }
}

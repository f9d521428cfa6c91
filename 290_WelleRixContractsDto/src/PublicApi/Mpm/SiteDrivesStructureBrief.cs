/*
 * Request for the drive structure of one site in one tenant, with an optional directory-object
 * filter and a list of node types to include.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [System.Runtime.Serialization.DataContract]
    public class SiteDrivesStructureBrief
    {
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public string TenantId { get; set; }
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public string SiteId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DirectoryObjectFilter { get; set; }
        /// <summary>
        /// Node types are plain ints. The list may be null, since it is not Required.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.Collections.Generic.List<int> IncludeNodeTypes { get; set; }
    }
}

/*
 * Extends the infrastructure tree node with a folder's original parent id, a deleted flag and a
 * pagination index.
 */
using System.Runtime.Serialization;
using Infrastructure = WelleRix.Contracts.Dto.PublicApi.Infrastructure;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class OfficeFolderStructureNode : Infrastructure.Node
    {
        [DataMember]
        public string OriginalParentId { get; set; }



        [DataMember]
        public bool Deleted { get; set; }



        [DataMember]
        public int PaginationIndex { get; set; }
    }
}

/*
 * Summarises a tenant's grant state: two grant links, the tenant applications and a pre-approved
 * one, flags for existence, recent deletion, grant and protected API approval, and a CMC entity
 * id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class TenantGrantStateBrief : BaseBrief
    {
        [DataMember]
        public string MeaGrantLink { get; set; }



        [DataMember]
        public string DeaGrantLink { get; set; }



        /// <summary>
        /// May be null or empty. PreApprovedAdaprApplication is a separate reference and is not
        /// taken from this list by this class.
        /// </summary>
        [DataMember]
        public List<TenantApplication> AdaprTenantApplications { get; set; }



        [DataMember]
        public TenantApplication PreApprovedAdaprApplication { get; set; }




        [DataMember]
        public string TenantId { get; set; }



        [DataMember]
        public bool TenantExists { get; set; }



        [DataMember]
        public bool RecentlyDeleted { get; set; }



        [DataMember]
        public bool TenantGranted { get; set; }



        [DataMember]
        public bool ProtectedApisApproved { get; set; }



        [DataMember]
        public string CmcEntityId { get; set; }
    }
}

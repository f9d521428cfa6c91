/*
 * Describes one application linked to a tenant: its application id, whether an owner is set,
 * whether it is granted, and its admin consent URI.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class TenantApplication : BaseBrief
    {
        [DataMember]
        public string TenantId { get; set; }



        [DataMember]
        public string ApplicationId { get; set; }



        [DataMember]
        public bool OwnerSet { get; set; }



        [DataMember]
        public bool Granted { get; set; }



        [DataMember]
        public string AdminConsentUri { get; set; }
    }
}

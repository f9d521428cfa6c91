/*
 * Names one site and its SiteType enum for an email template. Required on the enum never fails,
 * since an enum can't be null.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [System.Serializable]
    public class SiteDetailsPayload
    {
        [Required]
        [DataMember]
        public SiteType SiteType { get; set; }

        [Required]
        [DataMember]
        public string SiteName { get; set; }
    }
}

/*
 * A site owner's name and SMTP address; DataAnnotations validation rejects null, empty or
 * whitespace values for both.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class SiteOwnerDetails
    {
        [Required][DataMember]
        public string Name { get; set; }
        [Required][DataMember]
        public string Smtp { get; set; }
    }
}

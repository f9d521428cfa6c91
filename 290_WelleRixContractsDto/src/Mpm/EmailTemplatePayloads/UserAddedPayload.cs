/*
 * Email template data for an added user. It holds the site type and name as strings, the site
 * owners, CISODetails, group and user details, the violation type, an item path and a group
 * privacy flag.
 */
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Mpm.Violations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [System.Serializable]
    public class UserAddedPayload
    {
        [DataMember]
        public string FirstName { get; set; }

        /// <summary>
        /// A plain string here, while SiteDetailsPayload holds SiteType as an enum.
        /// </summary>
        [DataMember]
        public string SiteType { get; set; }

        [DataMember]
        public string SiteName { get; set; }

        [DataMember]
        public List<SiteOwnerDetails> SiteOwners { get; set; }

        [DataMember]
        public CISODetails CISODetails { get; set; }

        [DataMember]
        public GroupDetails GroupDetails { get; set; }
        [DataMember]
        public UserDetails UserDetails { get; set; }

        [DataMember]
        public ViolationType ViolationType { get; set; }

        /// <summary>
        /// Held as a list of strings in the order the caller builds it, not as one joined path.
        /// </summary>
        [DataMember]
        public List<string> ItemPath { get; set; }

        [DataMember]
        public bool IsPublicGroupPrivacyLevel { get; set; }

    }
}

using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    /// <summary>
    /// One fixed violation on a site, as listed in the automatic fix report email.
    /// </summary>
    [DataContract]
    [System.Serializable]
    public class SiteViolationFixedSummaryPayload
    {
        [DataMember]
        public string SiteDisplayName { get; set; }

        /// <summary>
        /// SiteId and Path locate the item, while SiteDisplayName is text for display only.
        /// </summary>
        [DataMember]
        public string SiteId { get; set; }

        [DataMember]
        public string Path { get; set; } 

        /// <summary>
        /// Violation category communcation name.
        /// </summary>
        [DataMember]
        public string ViolationCategory { get; set; } 
        
        /// <summary>
        /// Text that describes which action was taken to fix violation.
        /// </summary>
        [DataMember]
        public string ActionTaken { get; set; } 

        /// <summary>
        /// Carries an offset, so the template can render the fix time without losing the original
        /// zone.
        /// </summary>
        [DataMember]
        public DateTimeOffset FixedDate { get; set; }

    }
}

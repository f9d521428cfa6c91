/*
 * Holds one page of organisation usage rows, with HasMore showing that further rows exist beyond
 * this page.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageBreakdownBrief
    {
        /// <summary>
        /// Starts the list empty for objects built in code; deserialization skips constructors, so
        /// an absent list stays null.
        /// </summary>
        public UsageBreakdownBrief() 
        {
            this.OrganisationUsage = new List<OrganisationUsage>();
        }
        [DataMember]
        public List<OrganisationUsage> OrganisationUsage { get; set; }
        [DataMember]
        public bool HasMore { get; set; }
    }
}

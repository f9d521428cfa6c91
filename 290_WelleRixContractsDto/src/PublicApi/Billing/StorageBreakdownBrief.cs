/*
 * Holds one page of customer storage rows, with HasMore showing that further rows exist beyond
 * this page.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class StorageBreakdownBrief
    {
        /// <summary>
        /// Starts the list empty when the object is built in code; deserialization skips
        /// constructors, so a payload without CustomerStorage leaves it null.
        /// </summary>
        public StorageBreakdownBrief() 
        {
            this.CustomerStorage = new List<CustomerStorage>();
        }
        [DataMember]
        public List<CustomerStorage> CustomerStorage { get; set; }
        [DataMember]
        public bool HasMore { get; set; }
    }
}

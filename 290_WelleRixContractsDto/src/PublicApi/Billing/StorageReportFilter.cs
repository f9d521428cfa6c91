using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    /// <summary>
    /// Filter for the saved storage report. MonthsToReturn counts back from the latest month.
    /// </summary>
    [Serializable]
    [DataContract]
    public class StorageReportFilter
    {
        [DataMember]
        [Required]
        public int MonthsToReturn { get; set; }
        [DataMember]
        public List<string> CustomerIds { get; set; }
        [DataMember]
        public string OffsiteServerId
        {
            // This setter replaces OffsiteServerIds with a one-item list, and a null value yields
            // a list holding null. Members are read in alphabetical order, so a later
            // OffsiteServerIds overwrites this one. The getter is there for DataContractSerializer,
            // which needs one; ShouldSerializeOffsiteServerId keeps the JSON payload without it.
            get
            {
                return this.OffsiteServerIds != null && this.OffsiteServerIds.Count > 0 ? this.OffsiteServerIds[0] : null;
            }
            set
            {
                this.OffsiteServerIds = new List<string>() { value };
            }
        }
        public bool ShouldSerializeOffsiteServerId() => false;
        [DataMember]
        public List<string> OffsiteServerIds { get; set; }
        [DataMember]
        public bool? IsPrimaryLocation { get; set; }
    }
}

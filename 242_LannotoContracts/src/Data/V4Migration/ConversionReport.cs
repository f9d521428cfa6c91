using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.V4Migration
{
    /// <summary>
    /// Conversion Report Item
    /// </summary>
    [DataContract]
    public class ConversionReport
    {
        /// <summary>
        /// Backup Version
        /// </summary>
        [DataMember]
        public string ConvertingFromVersion { get; set; }

        /// <summary>
        /// The time at which the conversion was run
        /// </summary>
        [DataMember]
        public DateTime ConversionRunTime { get; set; }

        /// <summary>
        /// List of Conversion report items
        /// </summary>
        [DataMember]
        public List<ConversionReportItem> ConversionReportItems { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ConversionReport()
        {
            // The item list starts empty so a report can be built item by item. The
            // DataContractSerializer does not run this constructor, so a received report whose
            // list was never sent can still have it null.
            ConversionReportItems = new List<ConversionReportItem>();
        }
    }
}

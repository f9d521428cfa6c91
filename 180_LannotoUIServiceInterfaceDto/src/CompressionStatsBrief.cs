/*
 * Reports compression figures for backups in two groups of original size, compressed size, ratio
 * and savings: one group for totals and one for changed data.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract]
    public class CompressionStatsBrief
    {
        [DataMember]
        public int VmCompression { get; set; }

        [DataMember]
        public bool AllBackedUpV6 { get; set; }

        [DataMember]
        public string TotalOriginalSize { get; set; }

        [DataMember]
        public string TotalCompressedSize { get; set; }

        /// <summary>
        /// Ratios are doubles, while sizes and savings are preformatted strings, so callers cannot
        /// compute with the string fields without parsing them.
        /// </summary>
        [DataMember]
        public double TotalCompressionRatio { get; set; }

        [DataMember]
        public string TotalSavings { get; set; }

        [DataMember]
        public string ChangedOriginalSize { get; set; }

        [DataMember]
        public string ChangedCompressedSize { get; set; }

        [DataMember]
        public double ChangedCompressionRatio { get; set; }

        [DataMember]
        public string ChangedSavings { get; set; }

        [DataMember]
        public string DeltaSize { get; set; }
    }
}

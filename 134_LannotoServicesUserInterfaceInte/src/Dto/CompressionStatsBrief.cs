/*
 * Reports compression figures in two matching groups, totals and changed data, each with an
 * original size, a compressed size, a ratio and a savings value. Sizes and savings arrive as
 * preformatted strings while ratios are doubles.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class CompressionStatsBrief
    {
        [DataMember]
        public int VmCompression { get; set; }

        [DataMember]
        public string TotalOriginalSize { get; set; }

        [DataMember]
        public string TotalCompressedSize { get; set; }

        /// <summary>
        /// Nothing here derives a ratio from the sizes or checks that they agree.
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

        /// <summary>
        /// DeltaSize is a separate string with no link to the other fields in this class.
        /// </summary>
        [DataMember]
        public string DeltaSize { get; set; }
    }
}

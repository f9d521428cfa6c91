/*
 * One pie chart slice with id, label, a raw long value and preformatted text; Subs nests slices of
 * the same type, forming a tree of any depth.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class PieChartSliceBrief
    {
        [DataMember]
        public string SliceId { get; set; }
        [DataMember]
        public string Label { get; set; }
        /// <summary>
        /// Value and ReadableValue are independent; the text is not derived from the number here.
        /// </summary>
        [DataMember]
        public long Value { get; set; }
        [DataMember]
        public string ReadableValue { get; set; }
        [DataMember]
        public List<PieChartSliceBrief> Subs { get; set; }

    }
}

/*
 * Describes one pie chart slice, and Subs nests child slices of the same type, so slices form a
 * tree.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class PieChartSliceBrief
    {
        [DataMember]
        public string SliceId { get; set; }

        [DataMember]
        public string Label { get; set; }

        /// <summary>
        /// Value holds the raw number and ReadableValue its display text, and nothing keeps the two
        /// in step.
        /// </summary>
        [DataMember]
        public long Value { get; set; }

        [DataMember]
        public string ReadableValue { get; set; }

        [DataMember]
        public List<PieChartSliceBrief> Subs { get; set; }
    }
}
